/*
 * Holds sensor details read from the server's JSON; the last time stays null when the JSON has no
 * value for it.
 */
namespace HiveGateway.Models
{
    public class SensorInfo
    {
        public int ID { get; set; }
        public int HiveID { get; set; }
        public string Name { get; set; }
        public int ProjectID { get; set; }
        public uint? LastTime { get; set; }
    }
}

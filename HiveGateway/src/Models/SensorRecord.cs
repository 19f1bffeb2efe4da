using SQLite;

namespace HiveGateway.Models
{
    public class SensorRecord
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }

        [Indexed(Name = "SensorRecord_Lookup", Order = 1)]
        public int SensorID { get; set; }

        /// <summary>
        /// The sensor's own clock, in seconds.
        /// </summary>
        [Indexed(Name = "SensorRecord_Lookup", Order = 2)]
        public uint Time { get; set; }

        public sbyte Rssi { get; set; }

        public byte[] Data { get; set; }

        /// <summary>
        /// Set once the server has acknowledged the record.
        /// </summary>
        public bool Sync { get; set; }
    }
}

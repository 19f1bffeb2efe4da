namespace HiveGateway.Services
{
    /// <summary>
    /// The sensor's class in the high byte and its type in the low byte, as its advertisement carries them.
    /// </summary>
    public enum SensorType : ushort
    {
        ClassHive = 0x0100,
        Internal = ClassHive | 0x01,
        External = ClassHive | 0x02,
    }
}

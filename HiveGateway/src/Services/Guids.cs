namespace HiveGateway.Services
{
    /// <summary>
    /// Services and characteristics of the hive sensors: Device Information and System ID are the Bluetooth
    /// SIG's, the OTA and Hive ones the sensors' own.
    /// </summary>
    public static class Guids
    {
        public static readonly Guid svcOTA = new Guid("4a5e0001-7c3b-4d2a-9f61-3b8e2c1d0a01");
        public static readonly Guid chOTAVersion = new Guid("4a5e0002-7c3b-4d2a-9f61-3b8e2c1d0a01");
        public static readonly Guid chOTAControl = new Guid("4a5e0003-7c3b-4d2a-9f61-3b8e2c1d0a01");
        public static readonly Guid chOTAData = new Guid("4a5e0004-7c3b-4d2a-9f61-3b8e2c1d0a01");
        public static readonly Guid chOTAProductId = new Guid("4a5e0005-7c3b-4d2a-9f61-3b8e2c1d0a01");

        public static readonly Guid svcDevInfo = new Guid("0000180a-0000-1000-8000-00805f9b34fb");
        public static readonly Guid chSystemId = new Guid("00002a23-0000-1000-8000-00805f9b34fb");

        public static readonly Guid svcHive = new Guid("4a5e0101-7c3b-4d2a-9f61-3b8e2c1d0a01");
        public static readonly Guid chConfig = new Guid("4a5e0102-7c3b-4d2a-9f61-3b8e2c1d0a01");
        public static readonly Guid chReplay = new Guid("4a5e0103-7c3b-4d2a-9f61-3b8e2c1d0a01");
        public static readonly Guid chAudio = new Guid("4a5e0104-7c3b-4d2a-9f61-3b8e2c1d0a01");
    }
}

namespace HiveGateway.Services
{
    /// <summary>
    /// The gateway's clock: Unix time in seconds (Now) and in milliseconds (Precise).
    /// </summary>
    public static class SampleTime
    {
        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public static long Precise => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}

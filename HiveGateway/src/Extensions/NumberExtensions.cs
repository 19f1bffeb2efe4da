namespace HiveGateway.Extensions
{
    public static class NumberExtensions
    {
        /// <summary>
        /// The value as a fixed-point number with that many decimal places: 1234.ToDecimal(2) is 12.34.
        /// </summary>
        public static decimal ToDecimal(this int value, int places)
        {
            return new decimal(Math.Abs(value), 0, 0, value < 0, (byte)places);
        }

        public static decimal ToDecimal(this short value, int places)
        {
            return ((int)value).ToDecimal(places);
        }

        /// <summary>
        /// Unix time in seconds as local time; null stays null.
        /// </summary>
        public static DateTime? ToDateTime(this long? seconds)
        {
            return seconds.HasValue ? DateTimeOffset.FromUnixTimeSeconds(seconds.Value).LocalDateTime : (DateTime?)null;
        }

        /// <summary>
        /// The value as a 32-bit float, little-endian, as the upload carries coordinates.
        /// </summary>
        public static byte[] GetBytesAsInt(this double value)
        {
            var bytes = BitConverter.GetBytes((float)value);
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return bytes;
        }
    }
}

namespace HiveGateway.Extensions
{
    public static class ByteArrayExtensions
    {
        /// <summary>
        /// Reversed gives the bytes last first, as addresses and keys are shown; separated puts a colon between
        /// bytes.
        /// </summary>
        public static string ToHexString(this byte[] bytes, bool reversed = false, bool separated = false)
        {
            if (bytes == null)
            {
                return null;
            }
            var ordered = reversed ? bytes.Reverse() : bytes;
            return string.Join(separated ? ":" : "", ordered.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Two null arrays are equal; a null and a non-null one are not.
        /// </summary>
        public static bool ArrayEquals(this byte[] a, byte[] b)
        {
            return a == null ? b == null : b != null && a.SequenceEqual(b);
        }

        public static int GetArrayHashCode(this byte[] bytes)
        {
            var hash = 17;
            foreach (var b in bytes ?? Array.Empty<byte>())
            {
                hash = hash * 31 + b;
            }
            return hash;
        }

        public static byte[] Sub(this byte[] bytes, int start)
        {
            return bytes.Sub(start, bytes.Length - start);
        }

        /// <summary>
        /// The part that lies inside the array: short or empty when start or length reach past its end.
        /// </summary>
        public static byte[] Sub(this byte[] bytes, int start, int length)
        {
            return bytes.Skip(start).Take(length).ToArray();
        }
    }
}

namespace HiveGateway.Services
{
    /// <summary>
    /// Major, minor, patch and build numbers, a byte each as the OTA version characteristic holds them.
    /// </summary>
    public class FirmwareVersion
    {
        public FirmwareVersion(byte[] bytes)
        {
            Bytes = bytes;
        }

        /// <summary>
        /// Reads the numbers at the start of a text such as "1.2.3.bin"; what follows them is ignored.
        /// </summary>
        public FirmwareVersion(string text)
        {
            var numbers = new List<byte>();
            foreach (var part in text.Split('.'))
            {
                if (!byte.TryParse(part, out var number))
                {
                    break;
                }
                numbers.Add(number);
            }
            Bytes = numbers.ToArray();
        }

        public byte[] Bytes { get; }

        public static bool operator >=(FirmwareVersion a, FirmwareVersion b)
        {
            for (var i = 0; i < Math.Max(a.Bytes.Length, b.Bytes.Length); i++)
            {
                int x = i < a.Bytes.Length ? a.Bytes[i] : 0, y = i < b.Bytes.Length ? b.Bytes[i] : 0;
                if (x != y)
                {
                    return x > y;
                }
            }
            return true;
        }

        public static bool operator <=(FirmwareVersion a, FirmwareVersion b)
        {
            return b >= a;
        }

        public override string ToString()
        {
            return string.Join(".", Bytes);
        }
    }
}

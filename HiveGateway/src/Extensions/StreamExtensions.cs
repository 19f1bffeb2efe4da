namespace HiveGateway.Extensions
{
    public static class StreamExtensions
    {
        public static void Reset(this MemoryStream ms)
        {
            ms.SetLength(0);
        }

        /// <summary>
        /// The low 32 bits of the value, little-endian.
        /// </summary>
        public static void WriteLE32(this Stream stream, long value)
        {
            for (var i = 0; i < 4; i++)
            {
                stream.WriteByte((byte)(value >> (8 * i)));
            }
        }

        /// <summary>
        /// Unsigned LEB128: seven bits a byte, lowest first, the high bit set on all but the last.
        /// </summary>
        public static async Task WriteLEB128Async(this Stream stream, int value)
        {
            var bytes = new List<byte>();
            var rest = (uint)value;
            do
            {
                var b = (byte)(rest & 0x7F);
                rest >>= 7;
                bytes.Add(rest != 0 ? (byte)(b | 0x80) : b);
            } while (rest != 0);
            await stream.WriteAsync(bytes.ToArray(), 0, bytes.Count);
        }

        /// <summary>
        /// Throws EndOfStreamException when the stream ends inside the number.
        /// </summary>
        public static async Task<int> ReadLEB128Async(this Stream stream, CancellationToken cancellationToken = default)
        {
            var one = new byte[1];
            int value = 0, shift = 0;
            do
            {
                if (await stream.ReadAsync(one, 0, 1, cancellationToken) <= 0)
                {
                    throw new EndOfStreamException();
                }
                value |= (one[0] & 0x7F) << shift;
                shift += 7;
            } while ((one[0] & 0x80) != 0);
            return value;
        }
    }
}

/*
 * Wraps a raw sensor payload and decodes it: the first four bytes are a uint time, and each
 * subclass decodes its own bit-packed readings. Reads past the end return 0 through the indexer,
 * so a short payload decodes to base values instead of throwing. Equality and hashing use the
 * exact runtime type and the payload bytes.
 */
using System;
using HiveGateway.Extensions;

namespace HiveGateway.Services
{
    public class SensorData
    {
        byte[] payload;

        public SensorData(byte[] payload)
        {
            this.payload = payload;
        }

        public override string ToString()
        {
            return string.Format("{0}: {1}", GetType(), payload.ToHexString());
        }

        public override bool Equals(object obj)
        {
            var other = obj as SensorData;
            // Types must match exactly, so an External and an Internal wrapping the same bytes are
            // not equal.
            return (other != null && other.GetType() == GetType() && payload.ArrayEquals(other.payload));
        }

        public override int GetHashCode()
        {
            return payload.GetArrayHashCode();
        }

        public byte this[int index]
        {
            get
            {
                // An index past the end yields 0; a negative index still throws from the array.
                if (index >= payload.Length)
                {
                    return 0;
                }
                return payload[index];
            }
        }

        public byte[] Sub(int start, int length)
        {
            return payload.Sub(start, length);
        }

        public int Length { get { return payload.Length; } }
        public uint? Time
        {
            get
            {
                // Fewer than four bytes cannot hold the time, so the result is null rather than an
                // exception.
                if (payload.Length < 4)
                {
                    return null;
                }
                else
                {
                    return BitConverter.ToUInt32(payload, 0);
                }
            }
        }
    }

    public class SensorDataExternal : SensorData
    {
        public SensorDataExternal(byte[] payload) : base(payload) { }

        /// <summary>
        /// Integer math truncates before the scaling: byte 4 of 0 gives 2500, and 255 gives 2500 +
        /// 2000 = 4500.
        /// </summary>
        public decimal Voltage { get { return (2500 + this[4] * 2000 / 255).ToDecimal(3); } }
        public decimal Humidity { get { return (this[5] * 1000 / 255).ToDecimal(1); } }
        /// <summary>
        /// Builds a 12-bit value from byte 6 and the low nibble of byte 7, then shifts left 20 and
        /// arithmetically right 20 to sign-extend it: 0xFFF becomes -1, while 0x7FF stays 2047.
        /// </summary>
        public decimal Temperature { get { return (((this[6] | ((this[7] & 0xf) << 8)) << 20) >> 20).ToDecimal(1); } }
        /// <summary>
        /// The high nibble of byte 7 and all of byte 8 form a second signed 12-bit value, offset by
        /// 10000. For example, 0x800 becomes -2048, giving 7952.
        /// </summary>
        public decimal Pressure { get { return (10000 + (((this[7] >> 4 | this[8] << 4) << 20) >> 20)).ToDecimal(1); } }
        public decimal Weight { get { return ((short)(this[9] | this[10] << 8)).ToDecimal(2); } }
        /// <summary>
        /// Bytes 11 to 13 form a 24-bit little-endian value, and the shift pair sign-extends it.
        /// </summary>
        public int RawWeight { get { return ((this[11] | this[12] << 8 | this[13] << 16) << 8) >> 8; } }

        public override string ToString()
        {
            return string.Format("EXT: t={0} V={1} H={2} T={3} P={4} W={5} w={6}", Time, Voltage, Humidity, Temperature, Pressure, Weight, RawWeight);
        }
    }

    public class SensorDataInternal : SensorData
    {
        public SensorDataInternal(byte[] payload) : base(payload) { }

        /// <summary>
        /// Payloads longer than 11 bytes use a different voltage base and span: byte 0 gives 2000
        /// instead of 2500, while byte 255 gives 3500 in both forms.
        /// </summary>
        public decimal Voltage { get { return (Length > 11 ? (2000 + this[4] * 1500 / 255) : (2500 + this[4] * 1000 / 255)).ToDecimal(3); } }
        public decimal Humidity { get { return (this[5] * 1000 / 255).ToDecimal(1); } }
        public decimal Temperature { get { return (((this[6] | ((this[7] & 0xf) << 8)) << 20) >> 20).ToDecimal(1); } }
        /// <summary>
        /// A 14-bit unsigned value: the high nibble of byte 7 as bits 0-3, byte 8 as bits 4-11, and
        /// the low two bits of byte 9 as bits 12-13.
        /// </summary>
        public decimal Frequency { get { return (this[7] >> 4 | this[8] << 4 | (this[9] & 0x3) << 12).ToDecimal(1); } }
        /// <summary>
        /// The upper six bits of byte 9 become bits 0-5, and byte 10 becomes bits 6-13.
        /// </summary>
        public int Energy { get { return this[9] >> 2 | this[10] << 6; } }
        public int Peak { get { return this[11]; } }
        /// <summary>
        /// Takes the eight bytes starting at offset 12.
        /// </summary>
        public byte[] FFT { get { return Sub(12, 8); } }

        public override string ToString()
        {
            return string.Format("INT: t={0} V={1} H={2} T={3} f={4} e={5} FFT={6}x{7}", Time, Voltage, Humidity, Temperature, Frequency, Energy, Peak, FFT.ToHexString());
        }
    }
}

/*
 * Wraps one sensor advertisement. Parse checks a raw frame's header and splits it into a sensor
 * type, an age and a payload. SensorData builds a type-specific reader over the payload each time
 * it is read. An age of 0xFFFF marks the payload as a key, so ToString prints it as hex instead of
 * decoding it.
 */
using HiveGateway.Extensions;

namespace HiveGateway.Services;

/// <summary>
///     Representation of sensor advertisement data.
/// </summary>
public class AdvertisementData {
    private readonly byte[] payload;
    private readonly ushort age;
    private readonly SensorType type;

    public AdvertisementData(SensorType type, ushort age, byte[] payload) {
        this.type = type;
        this.age = age;
        this.payload = payload;
    }

    public SensorType Type => type;

    public string SensorTypeName => Sensor.GetDefaultName(type);

    public ushort Age => age;

    /// <summary>
    /// Only the exact value 0xFFFF counts as a key; every other age, zero included, is treated as
    /// sample data.
    /// </summary>
    public bool IsKey => age == 0xFFFF;

    public byte[] Payload => payload;

    public SensorData SensorData => type switch
    {
        SensorType.External => new SensorDataExternal(payload),
        SensorType.Internal => new SensorDataInternal(payload),
        _ => new SensorData(payload),
    };

    /// <summary>
    /// Returns null for input that is null, shorter than six bytes, not starting with FF FF, or
    /// carrying 42, 71 in bytes 2-3.
    /// </summary>
    public static AdvertisementData? Parse(byte[] data) {
        if (data == null || data.Length < 6) {
            return null;
        }

        if (data[0] != 0xFF || data[1] != 0xFF) {
            return null;
        }

        if (data[2] == 42 && data[3] == 71) {
            return null;
        }

        var payload = new byte[data.Length - 6];
        Array.Copy(data, 6, payload, 0, payload.Length);

        // The type comes from bytes 2-3 read big-endian and the age from bytes 4-5 read
        // little-endian. For example FF FF 00 02 10 00 AA gives type 0x0002, age 16 and payload
        // [AA].
        return new AdvertisementData(
            (SensorType)(ushort)((data[2] << 8) | data[3]),
            (ushort)(data[4] | (data[5] << 8)),
            payload
        );
    }

    public override string ToString() {
        return IsKey ?
            $"{Type}: key = {Payload.ToHexString(true, false)}" :
            $"{Type}: {SensorData}";
    }
}

/*
 * Loads a firmware binary bundled as an embedded resource in this assembly. The SensorType
 * overload maps External sensors to the "scale" image and Internal ones to "heart", and returns
 * null for any other type. The string overload finds the resource by name, copies its bytes and
 * takes the version from the name.
 */
namespace HiveGateway.Services;

/// <summary>
///     Firmware image bundled as an embedded resource.
/// </summary>
public class FirmwareImage {
    private readonly string type;
    private readonly FirmwareVersion version;
    private readonly byte[] image;

    public FirmwareImage(string type, FirmwareVersion version, byte[] image) {
        this.type = type;
        this.version = version;
        this.image = image;
    }

    public string Type => type;

    public FirmwareVersion Version => version;

    public byte[] Image => image;

    public static FirmwareImage? GetFirmware(SensorType type) {
        return type switch
        {
            SensorType.External => GetFirmware("scale"),
            SensorType.Internal => GetFirmware("heart"),
            _ => null,
        };
    }

    public static FirmwareImage? GetFirmware(string type) {
        // The first resource name containing ".<type>-", compared ignoring case, is used.
        // Everything after that hyphen up to the end of the name is passed to FirmwareVersion. For
        // example "App.scale-1.2.bin" gives "1.2.bin". Null is returned when no name matches.
        var typeAndVersion = "." + type + "-";
        foreach (var resourceName in typeof(FirmwareImage).Assembly.GetManifestResourceNames()) {
            var offset = resourceName.IndexOf(typeAndVersion, StringComparison.OrdinalIgnoreCase);
            if (offset != -1) {
                var buffer = new MemoryStream();
                using (var stream = typeof(FirmwareImage).Assembly.GetManifestResourceStream(resourceName)!) {
                    stream.CopyTo(buffer);
                }

                return new FirmwareImage(
                    type,
                    new FirmwareVersion(resourceName.Substring(offset + typeAndVersion.Length)),
                    buffer.ToArray()
                );
            }
        }

        return null;
    }
}

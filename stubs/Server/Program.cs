// The monitoring server stand-in: answers the gateway's sensors API over HTTPS (port 443) and takes its
// uploads over TLS (port 32359), in the framed protocol that the gateway's Sender speaks. It keeps in memory,
// per sensor address, the samples it received, and prints every request and frame it understands.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

const string Usage = "usage: Server [--data FOLDER] [--names FILE] [--name ADDRESS=NAME]... [--audio SECONDS]";

var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
string data = "server-data";
ushort audioSeconds = 0;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--data": data = args[i + 1]; break;
        case "--audio": audioSeconds = ushort.Parse(args[i + 1]); break;
        case "--name": var pair = args[i + 1].Split('=', 2); names[pair[0]] = pair[1]; break;
        case "--names":
            foreach (var line in File.ReadAllLines(args[i + 1]).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')))
            {
                var words = line.Split(' ', 2);
                names[words[0]] = words.ElementAtOrDefault(1);
            }
            break;
        default: Console.Error.WriteLine(Usage); return 2;
    }
}
if (args.Length % 2 != 0)
{
    Console.Error.WriteLine(Usage);
    return 2;
}

var certificate = Certificates.LoadOrCreate(data);
var store = new Store(names);

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
// The API on port 443, like the uploads on port 32359 below, listens on the loopback address only,
// so only programs on this machine reach it, unlike a public server reached over the network.
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(certificate)));
var app = builder.Build();
app.MapGet("/api/sensors/{address}", (string address) =>
{
    var info = store.Info(address);
    Console.WriteLine($"API: GET sensors/{address} -> {(info == null ? "404" : $"name {info.Name ?? "(none)"}, last time {info.LastTime?.ToString() ?? "(none)"}")}");
    return info == null ? Results.NotFound() : Results.Json(info);
});
await app.StartAsync();

var listener = new TcpListener(IPAddress.Loopback, 32359);
listener.Start();
Console.WriteLine("Server: API on https://localhost/api/, uploads on localhost:32359");
try
{
    while (true)
    {
        var client = await listener.AcceptTcpClientAsync(app.Lifetime.ApplicationStopping);
        _ = Task.Run(() => new Session(store, audioSeconds).Run(client, certificate));
    }
}
catch (OperationCanceledException)
{
}
listener.Stop();
await app.StopAsync();
return 0;

record SensorInfo(int ID, int HiveID, string Name, int ProjectID, uint? LastTime);

/// <summary>
/// What the server knows, per sensor address (as the app shows it, AA:BB:...): its name and its samples.
/// </summary>
class Store(Dictionary<string, string> names)
{
    readonly Dictionary<string, List<(uint Time, byte[] Data)>> samples = new(StringComparer.OrdinalIgnoreCase);
    readonly List<string> ids = new();

    /// <summary>
    /// Null for an address that has neither a name nor samples here. LastTime is the sensor time of the sample
    /// stored last, where the sensor's journal stands here (after a power loss, below earlier ones).
    /// </summary>
    public SensorInfo Info(string address)
    {
        lock (this)
        {
            var has = samples.TryGetValue(address, out var list);
            if (!has && !names.ContainsKey(address))
                return null;
            if (!ids.Contains(address, StringComparer.OrdinalIgnoreCase))
                ids.Add(address);
            var id = ids.FindIndex(a => string.Equals(a, address, StringComparison.OrdinalIgnoreCase)) + 1;
            return new SensorInfo(id, 1, names.GetValueOrDefault(address), 1, has && list.Count > 0 ? list[^1].Time : null);
        }
    }

    public void Commit(IEnumerable<(string Address, uint Time, byte[] Data)> batch)
    {
        lock (this)
        {
            foreach (var (address, time, bytes) in batch)
            {
                if (!samples.TryGetValue(address, out var list))
                    samples[address] = list = new();
                if (list.Any(s => s.Time == time))
                    Console.WriteLine($"Store: {address} sent the sample at {time} twice");
                list.Add((time, bytes));
            }
        }
    }
}

/// <summary>
/// One upload connection: frames of LEB128 length (counting the command byte), command byte, payload; replies
/// of LEB128 length (counting the status byte), status byte, payload.
/// </summary>
class Session(Store store, ushort audioSeconds)
{
    const byte Success = 0, UnknownCommand = 254, AudioSampleRequest = 102;

    Stream stream;
    string sensor = "?";
    readonly List<(string, uint, byte[])> pending = new();

    static string AddressOf(byte[] bytes) => string.Join(":", bytes.Reverse().Select(b => b.ToString("X2")));

    static uint LE32(byte[] bytes, int offset) => BitConverter.ToUInt32(bytes, offset);

    public async Task Run(TcpClient client, X509Certificate2 certificate)
    {
        using var _ = client;
        try
        {
            using var tls = new SslStream(client.GetStream());
            await tls.AuthenticateAsServerAsync(certificate);
            stream = tls;
            Console.WriteLine("Upload: gateway connected");
            while (true)
            {
                int length;
                try
                {
                    length = ReadLEB128();
                }
                catch (EndOfStreamException)
                {
                    break;
                }
                var frame = new byte[length];
                stream.ReadExactly(frame);
                await Handle(frame[0], frame[1..]);
            }
            Console.WriteLine($"Upload: gateway disconnected{(pending.Count > 0 ? $", {pending.Count} uncommitted samples dropped" : "")}");
        }
        catch (Exception e)
        {
            Console.WriteLine($"Upload: connection failed: {e.Message}");
        }
    }

    async Task Handle(byte command, byte[] payload)
    {
        switch (command)
        {
            case 0: Console.WriteLine($"SetKey: {Convert.ToHexString(payload)}"); break;
            case 1:
                Console.WriteLine($"Hello: clock {LE32(payload, 0)} s, {LE32(payload, 4)} ticks, {Encoding.ASCII.GetString(payload, 8, payload.Length - 8)}");
                break;
            case 4:
                sensor = AddressOf(payload[..6]);
                Console.WriteLine($"SetSensor: {sensor} class {payload[6]} type {payload[7]}");
                break;
            case 5:
                var (time, rssi, shifted) = (LE32(payload, 0), (sbyte)payload[5], LE32(payload, 6));
                pending.Add((sensor, time, payload[10..]));
                Console.WriteLine($"Sample: {sensor} time {time} (gateway time {shifted}) rssi {rssi} data {Convert.ToHexString(payload[10..])}");
                break;
            case 7:
                var numbers = Enumerable.Range(0, payload.Length / 4).Select(i => BitConverter.ToSingle(payload, i * 4)).ToArray();
                Console.WriteLine($"Location: latitude {numbers[0]}, longitude {numbers[1]}{(numbers.Length > 2 ? $", altitude {numbers[2]}" : "")}");
                break;
            case 64:
                var type = (char)payload[4];
                var textStart = type is 'u' or 'c' ? 11 : type == 'b' ? 6 : 5;
                var who = type is 'u' or 'c' ? AddressOf(payload[5..11]) : type == 'b' ? $"#{payload[5]}" : "";
                Console.WriteLine($"Log {type} {who}: {Encoding.UTF8.GetString(payload, textStart, payload.Length - textStart)}");
                break;
            case 255:
                store.Commit(pending);
                Console.WriteLine($"Commit: {pending.Count} samples stored");
                pending.Clear();
                await Reply(Success);
                break;
            case 101 | 128:
                var address = AddressOf(payload[28..34]);
                Console.WriteLine($"ConfigurationRequest: {address} firmware {string.Join(".", payload[52..])}");
                if (audioSeconds > 0)
                {
                    var request = new byte[10];
                    BitConverter.GetBytes(audioSeconds).CopyTo(request, 8);
                    Console.WriteLine($"Configuration: asking {address} for {audioSeconds} s of audio");
                    await Reply(AudioSampleRequest, request);
                }
                else
                {
                    await Reply(Success);
                }
                break;
            case 102 | 128:
                Console.WriteLine($"ConfigurationRequestNext: status {payload[0]}, audio {Math.Max(0, payload.Length - 5)} bytes");
                await Reply(Success);
                break;
            default:
                Console.WriteLine($"Unknown command {command}, {payload.Length} bytes");
                if ((command & 128) != 0)
                    await Reply(UnknownCommand);
                break;
        }
    }

    async Task Reply(byte status, byte[] payload = null)
    {
        payload ??= [];
        var frame = new List<byte>();
        for (var rest = (uint)payload.Length + 1; ; rest >>= 7)
        {
            frame.Add((byte)(rest > 0x7F ? (rest & 0x7F) | 0x80 : rest));
            if (rest <= 0x7F)
                break;
        }
        frame.Add(status);
        frame.AddRange(payload);
        await stream.WriteAsync(frame.ToArray());
        await stream.FlushAsync();
    }

    int ReadLEB128()
    {
        int value = 0, shift = 0, b;
        do
        {
            if ((b = stream.ReadByte()) < 0)
                throw new EndOfStreamException();
            value |= (b & 0x7F) << shift;
            shift += 7;
        } while ((b & 0x80) != 0);
        return value;
    }
}

static class Certificates
{
    /// <summary>
    /// The server's certificate for localhost, made once and kept in the data folder with its public part in
    /// localhost.crt, which this machine is to trust.
    /// </summary>
    public static X509Certificate2 LoadOrCreate(string folder)
    {
        Directory.CreateDirectory(folder);
        var pfx = Path.Combine(folder, "localhost.pfx");
        if (!File.Exists(pfx))
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost");
            request.CertificateExtensions.Add(san.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            File.WriteAllBytes(pfx, created.Export(X509ContentType.Pfx));
            File.WriteAllText(Path.Combine(folder, "localhost.crt"), created.ExportCertificatePem());
            Console.WriteLine($"Server: made a certificate for localhost; trust it once (README): {Path.GetFullPath(Path.Combine(folder, "localhost.crt"))}");
        }
        return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
    }
}

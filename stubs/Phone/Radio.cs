// The phone's Bluetooth LE radio (stand-in): implements HiveBluetooth's IBle over hive sensors simulated from
// a text file. They advertise while the phone's Bluetooth is on, accept connections and serve the OTA, Hive
// and audio characteristics that the gateway reads.
using System.Diagnostics;
using System.Globalization;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Android.Bluetooth;
using HiveBluetooth;
using HiveGateway.Services;

namespace Phone;

class Radio : IBle, IBleAdapter
{
    readonly SynchronizationContext mainLoop;
    readonly Subject<IBleAdapter> adapterChanges = new();
    readonly Subject<IBleAdvertisement> advertisements = new();
    readonly Timer timer;
    int round;

    public Radio(SynchronizationContext mainLoop, List<SimulatedSensor> sensors)
    {
        this.mainLoop = mainLoop;
        Sensors = sensors;
        BluetoothAdapter.DefaultAdapter.StateChanged += (_, _) => mainLoop.Post(_ => adapterChanges.OnNext(this), null);
        timer = new Timer(_ => mainLoop.Post(_ => Advertise(), null), null, 1000, 1000);
    }

    public List<SimulatedSensor> Sensors { get; }

    public static bool IsOn => BluetoothAdapter.DefaultAdapter.IsEnabled;

    public BleAdapterState State => IsOn ? BleAdapterState.Available : BleAdapterState.NotAvailable;

    public IObservable<IBleAdapter> WhenAdapterChanges() => adapterChanges.StartWith(this);

    public IObservable<IBleAdvertisement> Scan() => advertisements.AsObservable();

    void Advertise()
    {
        if (!IsOn)
            return;
        round++;
        for (var i = 0; i < Sensors.Count; i++)
            advertisements.OnNext(Sensors[i].Advertise(round, -55 - 10 * i - Random.Shared.Next(4)));
    }

    public static List<SimulatedSensor> Load(string path)
    {
        var sensors = new List<SimulatedSensor>();
        foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')))
        {
            var words = line.Split(' ', 2);
            if (words[0] == "sensor")
                sensors.Add(new SimulatedSensor(words[1].Split(' ', StringSplitOptions.RemoveEmptyEntries)));
            else if (words[0] == "record")
                sensors[^1].Records.Add(Convert.FromHexString(words[1].Replace(" ", "")));
            else
                throw new FormatException($"{path}: unknown line '{line}'");
        }
        return sensors;
    }
}

class Advertisement : IBleAdvertisement
{
    public Dictionary<BleAdvertisementRecord, byte[]> Records { get; } = new();
    public byte[] this[BleAdvertisementRecord record] => Records.GetValueOrDefault(record);
    public IBleDevice Device { get; init; }
    public int Rssi { get; init; }
    public int TxPower { get; init; }
}

class SimulatedSensor : IBleDevice
{
    readonly Stopwatch clock = Stopwatch.StartNew();
    uint clockBase;

    /// <summary>
    /// From the words ADDRESS TYPE FIRMWARE [KEY] of a sensors file line; TYPE is heart, scale or the class and type
    /// bytes in four hex digits.
    /// </summary>
    public SimulatedSensor(string[] words)
    {
        Address = words[0];
        Uuid = Guid.Parse("00000000-0000-0000-0000-" + words[0].Replace(":", ""));
        Type = words[1] == "heart" ? SensorType.Internal : words[1] == "scale" ? SensorType.External
            : words[1].Length == 4 && ushort.TryParse(words[1], NumberStyles.AllowHexSpecifier, null, out var type) ? (SensorType)type
            : throw new FormatException($"unknown sensor type {words[1]}");
        Firmware = words[2].Split('.').Select(byte.Parse).ToArray();
        Key = words.Length > 3 ? Convert.FromHexString(words[3]) : null;
    }

    public string Address { get; }
    public Guid Uuid { get; }
    public SensorType Type { get; }
    public byte[] Firmware { get; }
    public byte[] Key { get; }

    /// <summary>
    /// Payloads: a 4-byte little-endian sensor time, then the readings.
    /// </summary>
    public List<byte[]> Records { get; } = new();

    static uint TimeOf(byte[] payload) => BitConverter.ToUInt32(payload, 0);

    uint? Newest => Records.Count == 0 ? null : Records.Max(TimeOf);

    /// <summary>
    /// The sensor's clock: it starts at its newest record and runs on in seconds.
    /// </summary>
    public uint Now => (clockBase == 0 && Records.Count > 0 ? clockBase = Newest.Value : clockBase) + (uint)clock.Elapsed.TotalSeconds;

    /// <summary>
    /// A new record at the sensor's time, after its newest one; without readings it repeats the newest's.
    /// </summary>
    public void Append(byte[] readings)
    {
        var time = Math.Max(Now, (Newest ?? 0) + 1);
        clockBase += time - Now;
        readings ??= Records.Count > 0 ? Records.First(r => TimeOf(r) == Newest)[4..] : Array.Empty<byte>();
        Records.Add(BitConverter.GetBytes(time).Concat(readings).ToArray());
    }

    /// <summary>
    /// A power loss: the stored records are gone and the clock starts again from zero.
    /// </summary>
    public void Reset()
    {
        Records.Clear();
        clockBase = 0;
        clock.Restart();
    }

    public Advertisement Advertise(int round, int rssi)
    {
        var (age, payload) = Key != null && round % 5 == 0
            ? ((ushort)0xFFFF, Key)
            : ((ushort)Math.Min(0xFFFE, Now - (Newest ?? Now)), Records.FirstOrDefault(r => TimeOf(r) == Newest) ?? Array.Empty<byte>());
        var data = new byte[] { 0xFF, 0xFF, (byte)((ushort)Type >> 8), (byte)Type, (byte)age, (byte)(age >> 8) }.Concat(payload).ToArray();
        var advertisement = new Advertisement { Device = this, Rssi = rssi, TxPower = 4 };
        advertisement.Records[BleAdvertisementRecord.ManufacturerSpecificData] = data;
        advertisement.Records[BleAdvertisementRecord.CompleteLocalName] = System.Text.Encoding.ASCII.GetBytes(Type == SensorType.Internal ? "Hive Heart" : Type == SensorType.External ? "Hive Scale" : "Hive Sensor");
        return advertisement;
    }

    public async Task<IBleConnection> ConnectAsync(int timeoutMs)
    {
        if (!Radio.IsOn)
        {
            await Task.Delay(timeoutMs);
            return null;
        }
        // A connection takes a fixed 100 ms whatever the timeout and never fails while Bluetooth
        // is on, where a real connection attempt can fail or run out of time.
        await Task.Delay(100);
        return new Connection(this);
    }

    public Task<IBleConnection> ConnectPatternAsync(IBleAdvertisement reference, int timeoutMs, int advertisementDelayMs, int retryDelayMs, int attempts) => ConnectAsync(timeoutMs);

    public void InvalidateServiceCache()
    {
    }

    /// <summary>
    /// Replay: for a written start time, one notification per newer record, [type][payload], then an empty one.
    /// </summary>
    void Replay(byte[] start, Subject<byte[]> notify)
    {
        var from = BitConverter.ToUInt32(start, 0);
        var records = Records.Where(r => TimeOf(r) >= from).OrderBy(TimeOf).ToList();
        Task.Run(async () =>
        {
            await Task.Delay(50);
            foreach (var record in records)
                notify.OnNext(new[] { (byte)Type }.Concat(record).ToArray());
            notify.OnNext(Array.Empty<byte>());
        });
    }

    /// <summary>
    /// Audio: a written [1, length, gain...] records length tenths of a second of a tone, sent in 20-byte
    /// notifications, then an empty one.
    /// </summary>
    static void Record(byte[] config, Subject<byte[]> notify)
    {
        var samples = Enumerable.Range(0, config[1] * 800).Select(i => (byte)(128 + 100 * Math.Sin(i * 2 * Math.PI * 440 / 8000))).ToArray();
        Task.Run(async () =>
        {
            await Task.Delay(50);
            foreach (var chunk in samples.Chunk(20))
                notify.OnNext(chunk);
            notify.OnNext(Array.Empty<byte>());
        });
    }

    class Connection(SimulatedSensor sensor) : IBleConnection
    {
        bool connected = true;

        public Task<IEnumerable<IBleService>> GetServicesAsync() => Operation<IEnumerable<IBleService>>(() =>
        [
            new Service(Guids.svcOTA,
                new Characteristic(this, Guids.chOTAVersion, read: () => sensor.Firmware),
                new Characteristic(this, Guids.chOTAProductId, read: () => sensor.Uuid.ToByteArray()),
                new Characteristic(this, Guids.chOTAControl, write: (_, _) => { }),
                new Characteristic(this, Guids.chOTAData, write: (_, _) => { })),
            new Service(Guids.svcHive,
                new Characteristic(this, Guids.chConfig, read: sensor.Key == null ? null : () => sensor.Key),
                new Characteristic(this, Guids.chReplay, write: sensor.Replay),
                new Characteristic(this, Guids.chAudio, write: Record)),
        ]);

        public Task<int> RequestMaximumWriteAsync(int size) => Operation(() => Math.Min(size, 244));

        public Task DisconnectAsync() => Operation(() => connected = false);

        /// <summary>
        /// Each operation runs at once on the caller's thread, and only DisconnectAsync ends the
        /// connection; a real link answers later and can also drop when Bluetooth is switched off
        /// or the sensor goes out of range.
        /// </summary>
        public Task<T> Operation<T>(Func<T> operation) => connected
            ? Task.FromResult(operation())
            : Task.FromException<T>(new InvalidOperationException($"{sensor.Address} is not connected"));
    }

    class Service(Guid uuid, params IBleCharacteristic[] characteristics) : IBleService
    {
        public Guid Uuid => uuid;

        public Task<IEnumerable<IBleCharacteristic>> GetCharacteristicsAsync() => Task.FromResult<IEnumerable<IBleCharacteristic>>(characteristics);
    }

    class Characteristic(Connection connection, Guid uuid, Func<byte[]> read = null, Action<byte[], Subject<byte[]>> write = null) : IBleCharacteristic
    {
        readonly Subject<byte[]> notifications = new();

        public Guid Uuid => uuid;
        public bool CanRead() => read != null;
        public bool CanWriteWithoutResponse() => write != null;
        public IObservable<byte[]> Notifications() => notifications.AsObservable();
        public Task<byte[]> ReadAsync() => connection.Operation(read ?? throw new InvalidOperationException("not readable"));
        /// <summary>
        /// A write with response is the same as one without here; in BLE it waits for the sensor's
        /// acknowledgement.
        /// </summary>
        public Task WriteAsync(byte[] value) => WriteWithoutResponseAsync(value);
        public Task WriteWithoutResponseAsync(byte[] value) => connection.Operation(() =>
        {
            (write ?? throw new InvalidOperationException("not writable"))(value, notifications);
            return true;
        });
    }
}

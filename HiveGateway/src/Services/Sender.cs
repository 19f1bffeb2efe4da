/*
 * Runs one sync session with a peer over an input and an output stream. Each frame is a LEB128
 * length, then one command or status byte, then the payload. Run sends Hello and an optional
 * location, then loops: a sensor waiting for configuration gets an interactive exchange, other
 * sensors upload record batches, and queued log rows go out when no sensor has data. Each batch
 * ends with Commit and needs a Success reply before local data is marked synced or deleted. The
 * shared ms and tw build one frame payload at a time, and Hit can cut an idle wait short.
 */
using System.Text;

using HiveGateway.Extensions;
using HiveGateway.Models;

using Microsoft.AppCenter.Crashes;

using Xamarin.Essentials;

namespace HiveGateway.Services;

// Protocol implementation

internal class Sender {
    /// <summary>
    /// Used only by Send(Command, string), so characters outside ASCII cannot be sent unchanged.
    /// </summary>
    private static Encoding s_encoding = Encoding.ASCII;

    private SensorManager sensors;
    private Stream input;
    private Stream output;
    /// <summary>
    /// The constructor replaces this with a one-byte buffer. Send, Receive and Skip therefore move
    /// the command or status byte, and skipped bytes, one at a time.
    /// </summary>
    private byte[] tmp = new byte[1024];
    private MemoryStream ms;
    /// <summary>
    /// Writes into ms, so text written here lands after any binary fields already in ms, but only
    /// once Flush is called.
    /// </summary>
    private StreamWriter tw;
    private long rtcRef, preciseRef;
    /// <summary>
    /// Set when a pass finds every sensor idle. A second such pass ends the session. Syncing a
    /// sensor, syncing logs or Hit clears it.
    /// </summary>
    private bool idle;

    [Flags]
    private enum Command {
        SetKey = 0,
        Hello = 1,
        Sample = 2,
        Sample2 = 3,
        SetSensor = 4,
        Sample3 = 5,

        SetLocation = 7,

        Log = 64,

        UpgradeRequest = 96,
        UpgradeRequestExt = 97,
        SensorLastSample = 98,

        FirmwareCache = 100,
        ConfigurationRequest = 101,
        ConfigurationRequestNext = 102,

        Commit = 255,
        /// <summary>
        /// OR-ed onto another command as a flag. For example ConfigurationRequest | ReplyRequest is
        /// 101 + 128 = 229 and ConfigurationRequestNext | ReplyRequest is 230.
        /// </summary>
        ReplyRequest = 128,
    }

    private enum ConfigStatus : byte {
        Success = 0,
        ImageNotFound = 1,
        ConnectError = 2,
        UpgraderError = 3,
        ConfigError = 4,
        AudioRecordError = 5,
    }

    private enum Reply {
        Success = 0,
        InvalidLength = 1,
        NotFound = 2,

        UpgradeAvailable = 96,
        UpgradeAndResetJournal = 97,
        ResetJournal = 98,
        Configure = 99,
        UpgradeImage = 100,
        UpgradeRequest = 101,
        AudioSampleRequest = 102,

        UnknownCommand = 254,
        OtherError = 255,
    }

    public Sender(SensorManager sensors, Stream input, Stream output) {
        this.sensors = sensors;
        this.input = input;
        this.output = output;
        this.tmp = new byte[1];
        this.ms = new MemoryStream();
        this.tw = new StreamWriter(ms);
    }

    public async Task Run() {
        preciseRef = SampleTime.Precise;
        // The same clock reading is sent two ways, and the int casts truncate. For example 1500
        // gives rtcRef 1 and 1500 * 32768 / 1000 = 49152.
        rtcRef = preciseRef / 1000;
        ms.Reset();
        ms.WriteLE32((int)rtcRef);
        ms.WriteLE32((int)(preciseRef * 32768 / 1000));
        // Hello payload: the two LE32 values, then this description text. The Flush is what moves
        // the text into ms before it is sent.
        tw.Write($"{AppInfo.Name}.{DeviceInfo.Platform} v{AppInfo.VersionString} b{AppInfo.BuildString} ({Xamarin.Essentials.DeviceInfo.Model} v{Xamarin.Essentials.DeviceInfo.VersionString}) {Plugin.DeviceInfo.CrossDeviceInfo.Current.Id}");
        tw.Flush();
        await Send(Command.Hello, ms);
        await output.FlushAsync();

        // Latitude and longitude take 4 bytes each and altitude 4 more when known, so the payload
        // is 8 or 12 bytes.
        var location = await LocationHelper.GetCurrentOrLastLocationAsync();
        if (location != null) {
            ms.Reset();
            ms.Write(location.Latitude.GetBytesAsInt(), 0, 4);
            ms.Write(location.Longitude.GetBytesAsInt(), 0, 4);
            if (location.Altitude != null) {
                ms.Write(location.Altitude.Value.GetBytesAsInt(), 0, 4);
            }

            await Send(Command.SetLocation, ms);
        }

        while (true) {
            var sensor = FindSensorToSync();
            if (sensor == null) {
                if (await TrySyncLogs()) {
                    idle = false;
                    continue;
                }

                // Two passes in a row with nothing to send and every sensor idle end the session.
                // The first pass only sets idle.
                if (sensors.Sensors.All(s => s.IsIdle)) {
                    if (idle) {
                        Console.WriteLine($"Sender: Ending sync session");
                        break;
                    }
                    else {
                        idle = true;
                    }
                }

                Console.WriteLine("Sender: No data to sync, waiting for a while...");
                // When idle is false the loop exits after one second. Otherwise it waits up to 30
                // seconds, checking once per second whether Hit cleared idle.
                for (var i = 0; i < 30; i++) {
                    await Task.Delay(1000);
                    if (!idle) {
                        break;
                    }
                }
            }
            else {
                if (sensor.CollectorState == CollectorState.WaitingForConfiguration) {
                    sensor.StartConfiguring();
                    await RequestConfiguration(sensor);

                    var lastConfigStatus = ConfigStatus.Success;
                    var replyPayload = Array.Empty<byte>();
                    var finished = false;
                    // One token covers the whole exchange, so all replies together must arrive
                    // within 10 seconds of this point.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

                    try {
                        while (!finished) {
                            var (reply, length) = await Receive(cts.Token);
                            var payload = await ReceivePayload(length, cts.Token);
                            switch (reply) {
                                case Reply.AudioSampleRequest: {
                                    // Reads the duration from payload bytes 8-9 in host byte
                                    // order, so a shorter payload throws and ends the session.
                                    var duration = BitConverter.ToUInt16(payload, 8);
                                    var raw = await sensor.TryRecordAudioAsync(10, duration);
                                    reply = raw != null && raw.Any() ? Reply.Success : Reply.InvalidLength;
                                    if (reply == Reply.Success) {
                                        lastConfigStatus = ConfigStatus.Success;
                                        // The recorded audio is sent after four zero bytes.
                                        replyPayload = new byte[4].Concat(raw!).ToArray();
                                    }
                                    else {
                                        lastConfigStatus = ConfigStatus.AudioRecordError;
                                        replyPayload = Array.Empty<byte>();
                                    }

                                    break;
                                }

                                case Reply.Success:
                                    finished = true;
                                    break;

                                case Reply.ResetJournal:
                                    break;
                                case Reply.Configure:
                                    break;
                                case Reply.UpgradeImage:
                                    break;

                                case Reply.UpgradeRequest:
                                    break;
                            }

                            // Every reply except Success is answered with a status byte and
                            // replyPayload. For reply kinds that do not change them, the values
                            // from the previous round are sent again.
                            if (!finished) {
                                await Send(
                                    Command.ConfigurationRequestNext | Command.ReplyRequest,
                                    new[] { (byte)lastConfigStatus }.Concat(replyPayload).ToArray()
                                );
                            }
                            else {
                                await sensor.CloseConnectionAsync();
                            }
                        }
                    }
                    catch (Exception e) {
                        sensor.Log("Sender config fail: " + e.Message);
                        Crashes.TrackError(e, new Dictionary<string, string> {
                            { "Desc", "Senser.Configuration() v1" },
                            { "State", sensor.CollectorState.ToString() },
                            { "Address", sensor.Address.ToHexString(true, true) },
                        });
                        // Unread reply bytes may be left on the stream, so the session ends here.
                        throw;
                    }
                    finally {
                        await sensor.CloseConnectionAsync();
                    }
                }

                idle = false;
                // Clearing idle here means a sensor sync restarts the two-pass idle count.
                var batch = sensor.GetSyncBatch(null);
                if (batch.Any()) {
                    Console.WriteLine(
                        $"Sender: Syncing {batch.Count} records for {sensor}, starting at {sensor.NextToSend}"
                    );
                    // The sensor's key is sent when it has one or NullKey is set. Otherwise its
                    // address is sent in reversed byte order.
                    await Send(
                        Command.SetKey,
                        sensor.HasKey || sensor.NullKey ? sensor.Key! : sensor.Address.Reverse().ToArray()
                    );
                    await Send(Command.SetSensor, sensor.Address.Concat([sensor.ClassByte, sensor.TypeByte])
                        .ToArray());
                    // Each Sample3 frame holds LE32 time, a zero byte, an RSSI byte, LE32 time
                    // plus the sensor's TimeOffset, then the raw record data.
                    foreach (var record in batch) {
                        ms.Reset();
                        ms.WriteLE32(record.Time);
                        ms.WriteByte(0);
                        ms.WriteByte((byte)record.Rssi);
                        ms.WriteLE32((int)(record.Time + sensor.TimeOffset));
                        ms.Write(record.Data, 0, record.Data.Length);
                        await Send(Command.Sample3, ms);
                    }

                    await Send(Command.Commit);

                    // Any reply but Success throws and ends Run. The batch then stays unsynced and
                    // is sent again in a later session.
                    var (reply, length) = await Receive();
                    if (reply != Reply.Success) {
                        throw new Exception($"Unexpected reply: {reply}");
                    }

                    // Any bytes after the status byte are read and discarded so the next frame
                    // starts in the right place.
                    await Skip(length);

                    sensor.BatchSynced(batch);
                }
            }
        }

        await output.FlushAsync();
    }

    /// <summary>
    /// The payload is built in this order: six 77 bytes, bytes 42 and 71, a GUID of all f digits,
    /// 0, 0, 0, 99, then the sensor's address, class byte, type byte, product id (or the all-f GUID
    /// when it is null) and firmware version bytes.
    /// </summary>
    private async Task RequestConfiguration(Sensor sensor) {
        var list = new List<byte>();
        list.AddRange([77, 77, 77, 77, 77, 77]);
        list.AddRange([42]);
        list.AddRange([71]);
        list.AddRange(new Guid(new string('f', 32)).ToByteArray());
        list.AddRange([0, 0, 0, 99]);
        list.AddRange(sensor.Address);
        list.Add(sensor.ClassByte);
        list.Add(sensor.TypeByte);
        list.AddRange(sensor.ProductId ?? new Guid(new string('f', 32)).ToByteArray());
        list.AddRange(sensor.FirmwareVersion.Bytes);

        await Send(Command.ConfigurationRequest | Command.ReplyRequest, list.ToArray());
    }

    /// <summary>
    /// Clears idle so a running wait loop stops within about a second and the idle count starts
    /// over.
    /// </summary>
    public void Hit() {
        this.idle = false;
    }

    private async Task SendRaw(byte[] payload) {
        await output.WriteAsync(payload, 0, payload.Length);
    }

    /// <summary>
    /// A null payload sends only the command byte. The length prefix is 1 + length, so a 200-byte
    /// payload is announced as 201.
    /// </summary>
    private async Task Send(Command cmd, byte[]? payload, int start, int length) {
        if (payload == null) {
            length = 0;
        }

        await output.WriteLEB128Async(1 + length);
        tmp[0] = (byte)cmd;
        await output.WriteAsync(tmp, 0, 1);
        if (payload != null) {
            await output.WriteAsync(payload, start, length);
        }
    }

    /// <summary>
    /// Returns false when no log rows are queued, so Run can move on to its idle check. It returns
    /// true only after a batch is acknowledged and deleted.
    /// </summary>
    private async Task<bool> TrySyncLogs() {
        var logs = SensorDb.Connection.Query<SensorLog>(
            $"SELECT * FROM [{nameof(SensorLog)}] ORDER BY [ID] LIMIT 1000"
        );
        if (logs.Count == 0) {
            return false;
        }

        Console.WriteLine($"Sender: Syncing {logs.Count} log entries");

        foreach (var entry in logs) {
            ms.Reset();
            // Each Log frame holds the time scaled by 32768 / 1000, the type byte, then a 6-byte
            // address for 'u' and 'c', one index byte for 'b', or nothing extra, followed by the
            // text.
            ms.WriteLE32((int)(entry.Time * 32768 / 1000));
            ms.WriteByte(entry.Type);
            switch ((char)entry.Type) {
                case 'u':
                case 'c':
                    // Six zero bytes are sent when the sensor ID is unknown, so the frame layout
                    // stays the same.
                    var addr = sensors.GetById(entry.SensorID)?.Address ?? new byte[6];
                    ms.Write(addr, 0, addr.Length);
                    break;

                case 'b':
                    ms.WriteByte((byte)entry.Index);
                    break;

                default:
                    break;
            }

            tw.Write(entry.Text);
            tw.Flush();
            await Send(Command.Log, ms);
        }

        await Send(Command.Commit);

        var (reply, length) = await Receive();
        if (reply != Reply.Success) {
            throw new Exception($"Unexpected reply: {reply}");
        }

        await Skip(length);

        // Rows are removed only after Success. Since the query orders by ID, deleting up to the
        // last ID covers exactly the rows sent, plus any with a smaller ID.
        SensorDb.Connection.Execute($"DELETE FROM [{nameof(SensorLog)}] WHERE [ID] <= ?", logs.Last().ID);

        return true;
    }

    private Task Send(Command cmd) {
        return Send(cmd, null, 0, 0);
    }

    private Task Send(Command cmd, byte[] payload) {
        return Send(cmd, payload, 0, payload.Length);
    }

    private Task Send(Command cmd, string payload) {
        return Send(cmd, s_encoding.GetBytes(payload));
    }

    private Task Send(Command cmd, MemoryStream ms) {
        return Send(cmd, ms.GetBuffer(), 0, (int)ms.Length);
    }

    /// <summary>
    /// Flushes output first, because the peer can only reply to frames it has received.
    /// </summary>
    private async Task<(Reply, int)> Receive(CancellationToken cancellationToken = default) {
        await output.FlushAsync();
        int replyLength;
        do {
            // Zero-length frames carry no status byte, so they are read past until a non-empty
            // frame arrives.
            replyLength = await input.ReadLEB128Async(cancellationToken);
        } while (replyLength == 0);

        await input.ReadAsync(tmp, 0, 1, cancellationToken);
        // The returned length counts only the bytes left after the status byte. The caller must
        // consume them with ReceivePayload or Skip.
        replyLength -= 1; // status byte always present
        return ((Reply)tmp[0], replyLength);
    }

    private async Task<byte[]> ReceivePayload(int length, CancellationToken cancellationToken = default) {
        if (length < 0) {
            throw new InvalidDataException($"Invalid reply length: {length}");
        }

        var buffer = new MemoryStream();
        // The buffer is capped at 4096 bytes. A zero length returns an empty array without
        // reading.
        var chunk = new byte[Math.Min(length, 4096)];
        while (length > 0) {
            var read = await input.ReadAsync(chunk, 0, Math.Min(length, chunk.Length), cancellationToken);
            if (read <= 0) {
                throw new EndOfStreamException();
            }

            buffer.Write(chunk, 0, read);
            length -= read;
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Throws if the stream ends before these bytes are consumed.
    /// </summary>
    private async Task Skip(int length) {
        while (length > 0) {
            // At most tmp.Length bytes are read per call.
            var len = await input.ReadAsync(tmp, 0, Math.Min(length, tmp.Length));
            if (len <= 0) {
                throw new EndOfStreamException();
            }

            length -= len;
        }
    }

    /// <summary>
    /// Sensors without an address, or currently configuring or collecting, are skipped. The first
    /// sensor waiting for configuration is returned at once. Otherwise the sensor with the smallest
    /// non-null NextToSend is chosen, and on a tie the earlier one in the list wins. Null means
    /// nothing is pending.
    /// </summary>
    private Sensor? FindSensorToSync() {
        Sensor? sensor = null;
        foreach (var s in sensors.Sensors) {
            if (!s.HasAddress || s.CollectorState == CollectorState.Configuring ||
                s.CollectorState == CollectorState.Collecting) {
                continue;
            }

            if (s.CollectorState == CollectorState.WaitingForConfiguration) {
                return s;
            }

            if (s.NextToSend != null && (sensor == null || s.NextToSend < sensor.NextToSend)) {
                sensor = s;
            }
        }

        return sensor;
    }
}

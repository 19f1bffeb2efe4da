/*
 * Test helpers and tests for Sender, which reads server replies from one stream and writes frames
 * to another. Uploads stores a sensor with unsent records, attaches a BLE connection and splits
 * Sender's output into frames. Each test runs Sender on the main loop with in-memory streams, then
 * checks the database, the sensor's state and the decoded frames. The constructor calls Fresh, so
 * each test starts with an empty database and no sensors.
 */
using HiveGateway.Models;
using HiveGateway.Services;
using Xunit;
using static HiveGateway.Tests.TestPhone;

namespace HiveGateway.Tests;

static class Uploads
{
    /// <summary>
    /// Sensor AA:BB:CC:00:00:01, a heart with a key, with unsent records at those times, owned by a manager of
    /// its own (or the app's).
    /// </summary>
    public static Task<(SensorManager, Services.Sensor, uint[])> SensorWithRecords(params uint[] times) => SensorWithRecords(null, times);

    /// <summary>
    /// Runs on the main loop, so the database and the manager's sensor list are touched only there,
    /// and returns the manager actually used.
    /// </summary>
    public static Task<(SensorManager, Services.Sensor, uint[])> SensorWithRecords(SensorManager owner, params uint[] times) => OnMain(() =>
    {
        // The one-argument overload passes null here, so the sensor gets a manager of its own.
        owner ??= new SensorManager();
        var db = new Models.Sensor { Guid = Guid.Parse("00000000-0000-0000-0000-AABBCC000001"), Type = SensorType.Internal, Name = "Hive Heart", Key = Convert.FromHexString(JobTests.Key) };
        SensorDb.Connection.Insert(db);
        // Built after the insert, so each record's SensorID reads db.ID after the sensor row is
        // stored.
        var records = times.Select(t => new SensorRecord { SensorID = db.ID, Time = t, Rssi = -60, Data = [1, 2, 3] }).ToList();
        SensorDb.Connection.InsertAll(records);
        // With no times, the last and first records are both default.
        var sensor = new Services.Sensor(owner, db, records.LastOrDefault(), null, records.FirstOrDefault());
        owner.Sensors.Add(sensor);
        return (owner, sensor, times);
    });

    /// <summary>
    /// The open connection that the sensor's collection would have left for the sender.
    /// </summary>
    public static void Connect(Services.Sensor sensor, HiveBluetooth.IBleConnection connection) =>
        typeof(Services.Sensor).GetField("_connection", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(sensor, connection);

    /// <summary>
    /// The frames Sender wrote: LEB128 length, command, payload.
    /// </summary>
    public static List<(int Command, byte[] Payload)> Frames(byte[] bytes)
    {
        var frames = new List<(int, byte[])>();
        for (var i = 0; i < bytes.Length;)
        {
            int length = 0, shift = 0;
            // Decodes the length seven bits at a time, low bits first. b starts at 0x80, so at
            // least one byte is always read. For bytes [3, 5, 9, 9], length is 3 and i becomes 1.
            for (byte b = 0x80; (b & 0x80) != 0; shift += 7)
                length |= ((b = bytes[i++]) & 0x7F) << shift;
            // The length counts the command byte, so the example gives command 5, payload [9, 9],
            // and i ends at 4.
            frames.Add((bytes[i], bytes[(i + 1)..(i + length)]));
            i += length;
        }
        return frames;
    }

    /// <summary>
    /// The server's replies as they come over the network: each read completes later, on the main loop.
    /// </summary>
    public class NetworkInput(byte[] replies) : MemoryStream(replies)
    {
        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // Yielding first makes each read finish after the caller has awaited it, not inline,
            // so Sender resumes on a later turn of the loop.
            await Task.Yield();
            return await base.ReadAsync(buffer, offset, count, cancellationToken);
        }
    }
}

public class SenderTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so Fresh runs before every test.
    /// </summary>
    public SenderTests() => Fresh();

    [Fact]
    public async Task An_unexpected_reply_to_commit_throws_and_leaves_the_batch_unsent()
    {
        var (manager, sensor, _) = await Uploads.SensorWithRecords(100, 200);
        var before = sensor.NextToSend;

        // The input holds only the bytes [1, 2], and Run is expected to throw on the reply it
        // reads.
        var error = await Assert.ThrowsAsync<Exception>(() => OnMain(() => new Sender(manager, new MemoryStream([1, 2]), new MemoryStream()).Run()));

        Assert.Equal("Unexpected reply: NotFound", error.Message);
        // After the failure, both records are still stored, neither is marked Sync, and NextToSend
        // is unchanged.
        Assert.All(SensorDb.Connection.Table<SensorRecord>().ToList(), r => Assert.False(r.Sync));
        Assert.Equal(2, Count(nameof(SensorRecord)));
        Assert.Equal(before, sensor.NextToSend);
    }

    [Fact]
    public async Task A_configuration_with_an_audio_request_records_from_the_sensor_and_sends_it()
    {
        var (manager, sensor, _) = await Uploads.SensorWithRecords();
        // Same address as the stored sensor, so the connection it returns can stand in for that
        // sensor's collection.
        var simulated = new Phone.SimulatedSensor(["AA:BB:CC:00:00:01", "heart", "1.2.0"]);
        var connection = await simulated.ConnectAsync(1000);
        await OnMain(() =>
        {
            Uploads.Connect(sensor, connection);
            sensor.FirmwareVersion = new FirmwareVersion("1.2.0");
            sensor.CollectorState = CollectorState.WaitingForConfiguration;
            SensorDb.Connection.Insert(new SensorLog { SensorID = 1, Text = "log" });
        });
        var output = new MemoryStream();
        byte[] audioRequest = [11, 102, 0, 0, 0, 0, 0, 0, 0, 0, 3, 0];

        // After the audio request, the input holds only two more bytes, so Run ends with
        // EndOfStreamException once they are read.
        await Assert.ThrowsAsync<EndOfStreamException>(() => OnMain(() => new Sender(manager, new MemoryStream([.. audioRequest, 1, 0]), output).Run()));

        var frames = Uploads.Frames(output.ToArray());
        var request = frames.Single(f => f.Command == (101 | 128)).Payload;
        Assert.Equal(sensor.Address, request[28..34]);
        Assert.Equal(new byte[] { 1, 2, 0 }, request[52..]);
        var next = frames.Single(f => f.Command == (102 | 128)).Payload;
        Assert.Equal(1 + 4 + 8000, next.Length);
        Assert.Equal(CollectorState.Finished, sensor.CollectorState);

        // With the connection closed the recording fails, and the server is told so.
        await OnMain(() => sensor.CollectorState = CollectorState.WaitingForConfiguration);
        // A new output stream, so the frames checked below come from this run alone.
        output = new MemoryStream();
        await Assert.ThrowsAsync<EndOfStreamException>(() => OnMain(() => new Sender(manager, new MemoryStream([.. audioRequest, 1, 0]), output).Run()));
        Assert.Equal(new byte[] { 5 }, Uploads.Frames(output.ToArray()).Single(f => f.Command == (102 | 128)).Payload);
    }
}

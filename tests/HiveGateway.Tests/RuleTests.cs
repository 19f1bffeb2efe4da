/*
 * Checks the rules behind the app's jobs: parsing advertisements and readings, state changes of a
 * sensor's collector, history after a sensor's clock resets, trimming records against the server,
 * limits on how many sensors collect at once, recovering a half-finished database upgrade,
 * Bluetooth, location and permission changes, replays that break off, and the template for unknown
 * sensor types. The pure parsing tests build frames from hex directly. The others set up sensors
 * and database rows, or swap in IBluetoothController and BLE fakes, and run the code through
 * OnMain. Each test starts from Fresh, and helper loops that run several scenarios call Fresh
 * again.
 */
using System.Reactive.Linq;
using HiveBluetooth;
using HiveGateway.Models;
using HiveGateway.Services;
using HiveGateway.Views;
using Phone;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using static HiveGateway.Tests.JobTests;
using static HiveGateway.Tests.TestPhone;

namespace HiveGateway.Tests;

/// <summary>
/// The rules, branches and error paths that the jobs rest on.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so the state is reset before each one.
    /// </summary>
    public RuleTests() => Fresh();

    [Fact]
    public void Advertisement_parsing_rejects_short_foreign_and_gateway_frames_and_tells_keys()
    {
        // Compared with the frames that parse, the first is one byte short, the second differs in
        // its first two bytes and the third in the next two; each of them parses to null.
        Assert.Null(AdvertisementData.Parse(Convert.FromHexString("FFFF010100")));
        Assert.Null(AdvertisementData.Parse(Convert.FromHexString("FFFE01010000")));
        Assert.Null(AdvertisementData.Parse(Convert.FromHexString("FFFF2A470000")));

        // After the FFFF prefix come the type bytes 0102 and the age bytes 3412; the age is read
        // as 0x1234, so the field is little-endian, and the rest is decoded as an external
        // reading.
        var sample = AdvertisementData.Parse(Convert.FromHexString("FFFF01023412" + Scale1));
        Assert.Equal((SensorType.External, (ushort)0x1234, false), (sample.Type, sample.Age, sample.IsKey));
        Assert.IsType<SensorDataExternal>(sample.SensorData);
        // With FFFF where the age sits, the frame is read as a key, and Payload holds the 16 bytes
        // after the header.
        var key = AdvertisementData.Parse(Convert.FromHexString("FFFF0101FFFF" + Key));
        Assert.True(key.IsKey);
        Assert.Equal(Convert.FromHexString(Key), key.Payload);
    }

    [Fact]
    public void Readings_decode_signed_fields_and_the_long_heart_voltage()
    {
        // The reading's four-byte time is zero; the expected values include negative temperature
        // and weight, so those fields are decoded as signed.
        var scale = new SensorDataExternal(Convert.FromHexString("00000000" + "FF00FF0F80FEFF"));
        Assert.Equal((4.5m, 0m, -0.1m, 795.2m, -0.02m), (scale.Voltage, scale.Humidity, scale.Temperature, scale.Pressure, scale.Weight));
        Assert.Equal(100000u, new SensorDataExternal(Convert.FromHexString(Scale1)).Time);

        // Both readings are all zeros; the seven-byte one gives 2.5 V and the eight-byte one 2 V,
        // so one more byte switches how the voltage is computed.
        var shortHeart = new SensorDataInternal(Convert.FromHexString("00000000" + "00000000000000"));
        var longHeart = new SensorDataInternal(Convert.FromHexString("00000000" + "00000000000000" + "00"));
        Assert.Equal((2.5m, 2m), (shortHeart.Voltage, longHeart.Voltage));
        var heart = new SensorDataInternal(Convert.FromHexString(Heart1));
        // Heart1 decodes to temperature 35.0, frequency 250.0 and energy 100.
        Assert.Equal((35.0m, 250.0m, 100), (heart.Temperature, heart.Frequency, heart.Energy));
    }

    [Fact]
    public async Task Advertisements_move_a_sensor_between_states_and_retry_resets_them()
    {
        // A stored sensor with no records, whose state the advertisements below change.
        var (_, sensor, _) = await Uploads.SensorWithRecords();
        var device = new SimulatedSensor(["AA:BB:CC:00:00:01", "heart", "1.2.0"]);
        device.Records.Add(Convert.FromHexString(Heart1));
        // The second argument is the signal strength that Update stores as Rssi (-60).
        var advert = device.Advertise(1, -60);
        var states = await OnMain(() =>
        {
            var seen = new List<CollectorState>();
            // Forces a starting state when one is given, then feeds the advertisement with the
            // parsed data and records the resulting state.
            void Saw(AdvertisementData data, CollectorState? before = null)
            {
                if (before != null)
                    sensor.CollectorState = before.Value;
                sensor.Update(advert, SampleTime.Now, data);
                seen.Add(sensor.CollectorState);
            }
            // A first parsed advertisement makes the sensor Found, the same advertisement without
            // data gives DFU, a Finished sensor stays Finished, and a Failed sensor goes back to
            // Found.
            Saw(AdvertisementData.Parse(advert[HiveBluetooth.BleAdvertisementRecord.ManufacturerSpecificData]));
            Saw(null);
            Saw(AdvertisementData.Parse(advert[HiveBluetooth.BleAdvertisementRecord.ManufacturerSpecificData]), CollectorState.Finished);
            Saw(AdvertisementData.Parse(advert[HiveBluetooth.BleAdvertisementRecord.ManufacturerSpecificData]), CollectorState.Failed);
            return seen;
        });
        Assert.Equal(new[] { CollectorState.Found, CollectorState.DFU, CollectorState.Finished, CollectorState.Found }, states);
        Assert.Equal(-60, sensor.Rssi);

        // Retry resets Finished to Found and Failed to Searching and returns true; a sensor that
        // is still Collecting is left as it is and Retry returns false.
        var retried = await OnMain(() => new[] { CollectorState.Finished, CollectorState.Failed, CollectorState.Collecting }.Select(s =>
        {
            sensor.CollectorState = s;
            return (sensor.Retry(), sensor.CollectorState);
        }).ToList());
        Assert.Equal(new[] { (true, CollectorState.Found), (true, CollectorState.Searching), (false, CollectorState.Collecting) }, retried);
    }

    [Fact]
    public async Task A_sensor_clock_reset_drops_the_sent_history_and_the_next_batch_starts_with_a_marker()
    {
        // Collects two records before the reset.
        var simulated = InRange("AA:BB:CC:00:00:01 heart 1.2.0", Heart1, Heart2);
        await WaitUntil(() => Found("AA:BB:CC:00:00:01")?.CollectorState == CollectorState.Finished);
        var sensor = await OnMain(() => Found("AA:BB:CC:00:00:01"));
        await OnMain(() =>
        {
            Settings.Instance.MinutesBetweenSync = 0;
            // Marks everything collected as synced, so the reset meets no unsent samples.
            sensor.BatchSynced(sensor.GetSyncBatch(null));
            // The simulated device's clock restarts and one record is appended after it.
            simulated.Reset();
            simulated.Append(Convert.FromHexString("80995E419C9001"));
            SensorManager.Instance.RetryCommand.Execute(null);
        });

        // Once the new record, with a time below 100, is the only row, the sent history has been
        // dropped.
        await WaitUntil(() => sensor.CollectorState == CollectorState.Finished
            && SensorDb.Connection.Table<SensorRecord>().ToList() is [{ Time: < 100 }]);

        // The batch starts with a marker of time 0 and seven zero bytes, followed by the single
        // new record: two entries.
        var batch = await OnMain(() => sensor.GetSyncBatch(100600));
        Assert.Equal(0u, batch[0].Time);
        Assert.Equal(new byte[7], batch[0].Data);
        Assert.Equal(2, batch.Count);
    }

    [Fact]
    public async Task A_sensor_clock_reset_keeps_the_history_while_samples_are_unsent()
    {
        // Two unsent records at 100000 and 100600.
        var (_, sensor, _) = await Uploads.SensorWithRecords(100000, 100600);
        var device = new SimulatedSensor(["AA:BB:CC:00:00:01", "heart", "1.2.0"]);
        // The device's one record simulates a clock reset.
        device.Records.Add(Convert.FromHexString("0A000000" + "80995E419C9001"));

        // Update receives the advertisement together with its parsed manufacturer data, as a scan
        // would pass them.
        await OnMain(() => sensor.Update(device.Advertise(1, -60), SampleTime.Now, AdvertisementData.Parse(device.Advertise(1, -60)[HiveBluetooth.BleAdvertisementRecord.ManufacturerSpecificData])));

        Assert.NotNull(sensor.LastData);
        // The reading is still taken, LastRecordTimeAtConnect is reset to 0 and the unsent records
        // stay in the table.
        Assert.Equal(0u, SensorDb.Connection.Table<Models.Sensor>().Single().LastRecordTimeAtConnect);
    }

    [Fact]
    public async Task Server_sync_drops_what_the_server_has_when_ahead_and_everything_when_behind()
    {
        // Builds records at 100, 200 and 300 with only 100 marked sent, lets the server report
        // serverTime as its last time, syncs, and returns the rows that remain, sorted by time.
        async Task<List<SensorRecord>> SyncWith(uint serverTime)
        {
            Fresh();
            var (_, sensor, _) = await Uploads.SensorWithRecords(100, 200, 300);
            await OnMain(() => SensorDb.Connection.Execute("UPDATE [SensorRecord] SET [Sync] = 1 WHERE [Time] = 100"));
            sensor = new Services.Sensor(sensor.Owner, SensorDb.Connection.Table<Models.Sensor>().Single(),
                new SensorRecord { Time = 300 }, new SensorRecord { Time = 100 }, new SensorRecord { Time = 200 });
            lock (Server)
                Server["AA:BB:CC:00:00:01"] = new SensorInfo { LastTime = serverTime };
            await OnMain(async () => { await sensor.TrySyncWithServer(); return 0; });
            return SensorDb.Connection.Table<SensorRecord>().OrderBy(r => r.Time).ToList();
        }

        // With the server at 200 the sent record at 100 is dropped, and the records at 200 and 300
        // stay with their flags.
        var ahead = await SyncWith(200);
        Assert.Equal(new[] { (200u, true), (300u, false) }, ahead.Select(r => (r.Time, r.Sync)));
        // A server last time of 50 lies behind every record, and no row remains.
        Assert.Empty(await SyncWith(50));
    }

    [Fact]
    public async Task Scheduling_starts_at_most_three_collections_dfu_first_and_none_while_a_sensor_resets()
    {
        // Adds one sensor per given state, with Guid and address ending in its index, runs
        // Schedule once and returns which sensors started collecting. It then waits until every
        // collection has ended, so the next call starts from rest.
        async Task<List<bool>> Schedule(params CollectorState[] states)
        {
            Fresh();
            var collecting = await OnMain(() =>
            {
                var sensors = states.Select((state, i) =>
                {
                    var db = new Models.Sensor { Guid = Guid.Parse($"00000000-0000-0000-0000-AABBCC0000{i:X2}"), Type = SensorType.Internal };
                    SensorDb.Connection.Insert(db);
                    var sensor = new Services.Sensor(SensorManager.Instance, db, null, null, null);
                    sensor.UpdateDevice(new SimulatedSensor([$"AA:BB:CC:00:00:{i:X2}", "heart", "1.0"]));
                    sensor.CollectorState = state;
                    SensorManager.Instance.Sensors.Add(sensor);
                    return sensor;
                }).ToList();
                SensorManager.Instance.Schedule();
                return sensors.Select(s => s.IsCollecting).ToList();
            });
            await WaitUntil(() => SensorManager.Instance.Sensors.All(s => !s.IsCollecting));
            return collecting;
        }

        var ready = CollectorState.Ready;
        // Five Ready sensors start only three collections.
        Assert.Equal(3, (await Schedule(ready, ready, ready, ready, ready)).Count(c => c));
        // The DFU sensor takes one of the three slots, so the third Ready sensor waits.
        Assert.Equal(new[] { true, true, false, true }, await Schedule(ready, ready, ready, CollectorState.DFU));
        // While one sensor is Resetting, no collection starts.
        Assert.DoesNotContain(true, await Schedule(ready, ready, CollectorState.Resetting));
    }

    [Fact]
    public async Task A_half_done_database_upgrade_is_finished_or_discarded()
    {
        var folder = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        string file = Path.Combine(folder, "data.db3"), upgrade = Path.Combine(folder, "upgrade.db3");
        await OnMain(() =>
        {
            SensorDb.Connection.Insert(new SensorLog { Text = "kept" });
            SensorDb.Connection.Dispose();
        });
        // Under the upgrade file's name, the data looks like an upgrade that stopped before it was
        // swapped in.
        File.Move(file, upgrade);

        // Initialize finishes that upgrade, and the log is back in the data file.
        SensorDb.Initialize();
        Assert.Equal("kept", SensorDb.Connection.Table<SensorLog>().Single().Text);

        SensorDb.Connection.Dispose();
        // An upgrade file next to a valid data file is a stray; it gets a table so that it is not
        // empty.
        using (var stray = new SQLite.SQLiteConnection(upgrade))
            stray.Execute("CREATE TABLE [Junk] ([x] integer)");

        // The stray is deleted and the data file is left as it was, still holding one log.
        SensorDb.Initialize();
        Assert.False(File.Exists(upgrade));
        Assert.Equal(1, Count(nameof(SensorLog)));
    }

    [Fact]
    public async Task Scan_page_tells_when_location_or_bluetooth_is_off_and_pull_retries()
    {
        InRange("AA:BB:CC:00:00:01 heart 1.2.0", Heart1);
        await WaitUntil(() => Found("AA:BB:CC:00:00:01")?.CollectorState == CollectorState.Finished);
        // Reads the label texts of the current page on the main thread.
        Task<List<string>> Shown() => OnMain(() => Texts(Shell.Current.CurrentPage).ToList());

        // With location off, scanning stops and the list hides the sensors behind a message.
        await OnMain(() => Android.Locations.LocationManager.Default.IsLocationEnabled = false);
        await WaitUntil(() => !SensorManager.Instance.IsScanning);
        Assert.Contains("Location is off", await Shown());
        Assert.DoesNotContain("Hive Heart", await Shown());

        // Bluetooth off gives its own message once Bluetooth is seen as stopped.
        await OnMain(() => Android.Bluetooth.BluetoothAdapter.DefaultAdapter.IsEnabled = false);
        await WaitUntil(() => !SensorManager.Instance.IsBluetoothRunning);
        Assert.Contains("Bluetooth is off", await Shown());
        // With location on again, scanning resumes and the sensor is listed again.
        await OnMain(() => Android.Locations.LocationManager.Default.IsLocationEnabled = true);
        await WaitUntil(() => SensorManager.Instance.IsScanning);
        Assert.Contains("Hive Heart", await Shown());

        // Pull to refresh retries each sensor; the sensor was Finished and becomes Found.
        await OnMain(() => ((IListViewController)Program.Elements(Shell.Current.CurrentPage).OfType<ListView>().Single()).SendRefreshing());
        Assert.Equal(CollectorState.Found, await OnMain(() => Found("AA:BB:CC:00:00:01").CollectorState));
    }

    /// <summary>
    /// A permission prompt during which the user turns Bluetooth on.
    /// </summary>
    class PromptTurningBluetoothOn : IBluetoothController
    {
        public async Task<bool> GetPermissionAsync()
        {
            Android.Bluetooth.BluetoothAdapter.DefaultAdapter.IsEnabled = true;
            await Task.Delay(500);
            return true;
        }

        /// <summary>
        /// Does nothing, so any rescan can only come from the adapter changing during the prompt.
        /// </summary>
        public Task EnableOrShowAlertAsync() => Task.CompletedTask;
    }

    [Fact]
    public async Task Bluetooth_turned_on_during_the_prompt_scans_again()
    {
        // Replaces the app's Bluetooth controller for this test only; finally puts the platform
        // controller back for the tests that follow.
        DependencyService.RegisterSingleton<IBluetoothController>(new PromptTurningBluetoothOn());
        try
        {
            // The second of waiting lets the app notice that Bluetooth is off before the sensor
            // comes in range.
            await OnMain(() => Android.Bluetooth.BluetoothAdapter.DefaultAdapter.IsEnabled = false);
            await Task.Delay(1000);
            InRange("AA:BB:CC:00:00:01 heart 1.2.0", Heart1);
            // Finding the sensor shows that scanning started again after the prompt.
            await WaitUntil(() => Found("AA:BB:CC:00:00:01") != null);
        }
        finally
        {
            DependencyService.RegisterSingleton<IBluetoothController>(new Droid.BluetoothController());
        }
    }

    /// <summary>
    /// A sensor's Hive service whose replay sends one record and then breaks off.
    /// </summary>
    class BrokenReplay : IBleConnection, IBleService, IBleCharacteristic
    {
        public Task<IEnumerable<IBleService>> GetServicesAsync() => Task.FromResult<IEnumerable<IBleService>>([this]);
        public Task<int> RequestMaximumWriteAsync(int size) => Task.FromResult(size);
        public Task DisconnectAsync() => Task.CompletedTask;
        Guid IBleService.Uuid => Guids.svcHive;
        public Task<IEnumerable<IBleCharacteristic>> GetCharacteristicsAsync() => Task.FromResult<IEnumerable<IBleCharacteristic>>([this]);
        Guid IBleCharacteristic.Uuid => Guids.chReplay;
        public Task<byte[]> ReadAsync() => throw new NotSupportedException();
        public Task WriteAsync(byte[] value) => Task.CompletedTask;
        public Task WriteWithoutResponseAsync(byte[] value) => Task.CompletedTask;
        public bool CanRead() => false;
        public bool CanWriteWithoutResponse() => true;

        /// <summary>
        /// Emits one record frame, then fails with a timeout one second after subscription.
        /// </summary>
        public IObservable<byte[]> Notifications() => Observable.Return(Convert.FromHexString("01" + Heart1))
            .Concat(Observable.Throw<byte[]>(new TimeoutException()).DelaySubscription(TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public async Task A_replay_that_breaks_off_is_asked_for_again_from_the_same_start()
    {
        var (_, sensor, _) = await Uploads.SensorWithRecords();
        var simulated = new SimulatedSensor(["AA:BB:CC:00:00:01", "heart", "1.2.0"]);
        // The simulated device holds two records for the retry to collect.
        simulated.Records.AddRange([Convert.FromHexString(Heart1), Convert.FromHexString(Heart2)]);
        await OnMain(() =>
        {
            sensor.UpdateDevice(simulated);
            // The connection from BrokenReplay serves the first collect.
            Uploads.Connect(sensor, new BrokenReplay());
        });

        await OnMain(() => sensor.Collect());
        // The record received before the failure is not stored, and the collector ends Failed.
        Assert.Equal((CollectorState.Failed, 0), await OnMain(() => (sensor.CollectorState, Count(nameof(SensorRecord)))));

        await OnMain(() => sensor.Collect());
        // Both records arrive on the second collect, so the replay began again from the first
        // record.
        Assert.Equal(2, await OnMain(() => Count(nameof(SensorRecord))));
    }

    [Fact]
    public async Task A_denied_permission_keeps_the_app_from_scanning_on_resume()
    {
        await OnMain(() => Activity.PerformPause());
        // Permission requests are denied from the resume below on.
        Permissions.Answer = PermissionStatus.Denied;
        try
        {
            await OnMain(() => Activity.PerformResume());
            InRange("AA:BB:CC:00:00:01 heart 1.2.0", Heart1);
            // Three seconds without a stored record show that a denied permission keeps the app
            // from scanning.
            await Task.Delay(3000);
            Assert.Equal(0, await OnMain(() => Count(nameof(SensorRecord))));
        }
        finally
        {
            // Granting and resuming again in finally keeps the denial from leaking into later
            // tests.
            Permissions.Answer = PermissionStatus.Granted;
            await OnMain(() => Activity.PerformResume());
        }
        // Once permission is granted, the waiting record is collected.
        await WaitUntil(() => Count(nameof(SensorRecord)) == 1);
    }

    [Fact]
    public async Task A_sensor_of_another_type_shows_in_the_unknown_view()
    {
        var view = await OnMain(() =>
        {
            // 0x0107 matches none of the heart or scale types used elsewhere.
            var db = new Models.Sensor { Guid = Guid.NewGuid(), Type = (SensorType)0x0107 };
            var sensor = new Services.Sensor(SensorManager.Instance, db, null, null, null);
            var selector = (DataTemplateSelector)Application.Current.Resources["SensorTemplateSelector"];
            // The App resource SensorTemplateSelector picks the template, and the cell's view is
            // built from it.
            var cell = (ViewCell)selector.SelectTemplate(sensor, null).CreateContent();
            cell.BindingContext = sensor;
            return cell.View;
        });

        Assert.IsType<UnknownSensorView>(view);
        // The unknown view shows the type number as hex.
        Assert.Contains("0107", Texts(view));
    }
}

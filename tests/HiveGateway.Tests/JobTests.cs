/*
 * Drives the gateway app through the simulated phone in TestPhone, one test per job a user sees:
 * the start shell, scanning and showing sensors, collecting records, uploading, server sync, the
 * About and Settings pages, network changes, pausing, database upgrades and rotation. A typical
 * test puts a simulated sensor in range with InRange, polls with WaitUntil until a collector or
 * sender state is reached, then checks the UI and the SQLite tables. UI and sensor objects are
 * read and changed inside OnMain. The record and key constants here are also used by RuleTests.
 */
using System.Globalization;
using HiveGateway.Models;
using HiveGateway.Services;
using HiveGateway.Views;
using Phone;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using static HiveGateway.Tests.TestPhone;

namespace HiveGateway.Tests;

/// <summary>
/// One test for each of the app's jobs, run from the phone.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Each record is a four-byte time followed by a reading. RuleTests decodes Heart1 to
    /// temperature 35.0, frequency 250.0 and energy 100, and Scale1 to time 100000, so Heart1 and
    /// Scale1 share that time.
    /// </summary>
    internal const string Heart1 = "A0860100" + "80995E419C9001", Heart2 = "F8880100" + "82986041A09001", Heart3 = "508B0100" + "84976241A49401";
    internal const string Scale1 = "A0860100" + "8080B440089A10452301";
    /// <summary>
    /// Sixteen bytes, given as the fourth word of a device description; the tests expect it back as
    /// the sensor's Key and as the payload of the upload's key frame.
    /// </summary>
    internal const string Key = "00112233445566778899AABBCCDDEEFF";

    /// <summary>
    /// xUnit builds a new instance for every test, so Fresh runs once before each test.
    /// </summary>
    public JobTests() => Fresh();

    /// <summary>
    /// Gathers the non-empty texts of every Label under the view; the assertions check what a view
    /// shows through these strings.
    /// </summary>
    internal static IEnumerable<string> Texts(object view) =>
        Program.Elements(view).OfType<Label>().Select(l => l.Text).Where(t => !string.IsNullOrEmpty(t));

    [Fact]
    public async Task Start_shows_the_shell_with_home_about_and_settings_in_the_phone_culture()
    {
        // Titles and the current page are read together in one main-thread call, so both describe
        // the same moment of the Shell.
        var (titles, page) = await OnMain(() => (Shell.Current.Items.Select(i => i.Title).ToArray(), Shell.Current.CurrentPage));

        Assert.Equal(new[] { "Home", "About", "Settings" }, titles);
        Assert.IsType<ScanPage>(page);
        // The app is expected to set the default UI culture of its threads to the phone's current
        // culture.
        Assert.Equal(CultureInfo.CurrentCulture.Name, CultureInfo.DefaultThreadCurrentUICulture.Name);
    }

    [Fact]
    public async Task Scan_page_lists_each_sensor_in_the_view_for_its_type_with_its_readings()
    {
        // Each sensor advertises again while the server is still asked about it.
        ServerDelay = TimeSpan.FromSeconds(2.5);
        InRange("AA:BB:CC:00:00:01 heart 1.2.0", Heart1);
        InRange("AA:BB:CC:00:00:02 scale 1.1.0", Scale1);
        // A sensor counts only once it has both a decoded reading and a signal strength; the view
        // is built from both.
        await WaitUntil(() => SensorManager.Instance.Sensors.Count(s => s.Data != null && s.Rssi != null) == 2);

        var views = await OnMain(() =>
        {
            var list = Program.Elements(Shell.Current.CurrentPage).OfType<ListView>().Single();
            return Program.Elements(list).OfType<ViewCell>().Select(c => c.View).ToList();
        });

        // The selector maps a heart sensor to the internal view and a scale to the external view,
        // and each type appears exactly once.
        var heart = Assert.Single(views.OfType<InternalSensorView>());
        var scale = Assert.Single(views.OfType<ExternalSensorView>());
        Assert.Contains("Hive Heart", Texts(heart));
        Assert.Contains("3.001 V", Texts(heart));
        Assert.Contains("42.50 kg", Texts(scale));
        // At least one shown text of the scale is negative.
        Assert.Contains(Texts(scale), t => t.StartsWith("-"));
        // Waiting until collection has finished keeps the row count from being read while a
        // collector still writes; one Sensor row is expected per advertising device.
        await WaitUntil(() => SensorManager.Instance.Sensors.All(s => s.CollectorState == CollectorState.Finished));
        Assert.Equal(2, Count("Sensor"));
    }

    [Fact]
    public async Task Collect_reads_version_product_id_and_key_then_replays_only_new_records()
    {
        // The fourth word of the description gives the sensor its key; the device starts with two
        // records.
        var simulated = InRange("AA:BB:CC:00:00:01 heart 1.2.0 " + Key, Heart1, Heart2);
        await WaitUntil(() => Found("AA:BB:CC:00:00:01")?.CollectorState == CollectorState.Finished);
        var sensor = await OnMain(() => Found("AA:BB:CC:00:00:01"));

        // The first collect stores both records.
        Assert.Equal(2, Count(nameof(SensorRecord)));
        Assert.Equal("1.2.0", sensor.FirmwareVersion.ToString());
        Assert.Equal(simulated.Uuid.ToByteArray(), sensor.ProductId);
        Assert.Equal(Convert.FromHexString(Key), sensor.Key);

        await OnMain(() =>
        {
            // With zero minutes between syncs, the retry right after the first collect is expected
            // to collect again.
            Settings.Instance.MinutesBetweenSync = 0;
            // Appends one more record to the simulated device before the retry.
            simulated.Append(null);
            SensorManager.Instance.RetryCommand.Execute(null);
        });
        // The count goes from 2 to 3 rather than 5, so the second collect replays only the
        // appended record.
        await WaitUntil(() => Count(nameof(SensorRecord)) == 3 && sensor.CollectorState == CollectorState.Finished);
    }

    [Fact]
    public async Task Upload_sends_hello_location_key_sensor_samples_and_logs_and_marks_them_sent()
    {
        // One sensor with records at times 100, 200 and 300; the returned times are checked
        // against the sample frames.
        var (manager, sensor, times) = await Uploads.SensorWithRecords(100, 200, 300);
        await OnMain(() => SensorDb.Connection.Insert(new SensorLog { SensorID = 1, Type = (byte)'c', Text = "hello log" }));
        Geolocation.Fix = new Location(48.5, 16.25, 190);
        var output = new MemoryStream();

        // The samples' commit is answered with two payload bytes, which are skipped before the logs' reply.
        await OnMain(() => new Sender(manager, new Uploads.NetworkInput([3, 0, 9, 0, 1, 0]), output).Run());

        var frames = Uploads.Frames(output.ToArray());
        // The expected order is hello (1), location (7), key (0), sensor (4), one 5 per sample,
        // 255 after the samples, one 64 for the log, and 255 after the logs.
        Assert.Equal(new[] { 1, 7, 0, 4, 5, 5, 5, 255, 64, 255 }, frames.Select(f => f.Command));
        Assert.Contains("HiveGateway", System.Text.Encoding.ASCII.GetString(frames[0].Payload));
        // The location payload is 12 bytes; its first float is the latitude of the fix, 48.5.
        Assert.Equal(48.5f, BitConverter.ToSingle(frames[1].Payload, 0));
        Assert.Equal(12, frames[1].Payload.Length);
        Assert.Equal(Convert.FromHexString(Key), frames[2].Payload);
        // The sensor frame is the sensor's address followed by the bytes 1 and 1.
        Assert.Equal(sensor.Address.Concat(new byte[] { 1, 1 }), frames[3].Payload);
        // Each sample frame begins with its record time as a UInt32, giving 100, 200 and 300 in
        // order.
        Assert.Equal(times, frames.Where(f => f.Command == 5).Select(f => BitConverter.ToUInt32(f.Payload, 0)));
        Assert.EndsWith("hello log", System.Text.Encoding.UTF8.GetString(frames[8].Payload));
        // Sent logs are deleted outright.
        Assert.Equal(0, Count(nameof(SensorLog)));
        // Of the sent records only the newest, time 300, stays in the table, flagged Sync.
        var kept = Assert.Single(SensorDb.Connection.Table<SensorRecord>().ToList());
        Assert.True(kept.Sync);
        Assert.Equal(300u, kept.Time);
    }

    [Fact]
    public async Task Server_sync_names_the_sensor_and_collects_after_the_server_last_time()
    {
        // The dictionary is shared with the simulated server, so it is written under its lock.
        lock (Server)
            Server["AA:BB:CC:00:00:01"] = new SensorInfo { Name = "Hive one", LastTime = 100600 };
        // The device holds three records, and the server reports its last time as 100600.
        InRange("AA:BB:CC:00:00:01 heart 1.2.0", Heart1, Heart2, Heart3);

        await WaitUntil(() => Found("AA:BB:CC:00:00:01")?.CollectorState == CollectorState.Finished);

        Assert.Equal("Hive one", await OnMain(() => Found("AA:BB:CC:00:00:01").Name));
        // Only the record at 101200 is stored, so records the server already has are not collected
        // again; the sensor also takes the server's name.
        Assert.Equal(101200u, Assert.Single(SensorDb.Connection.Table<SensorRecord>().ToList()).Time);
    }

    [Fact]
    public async Task About_counts_the_database_and_clears_it()
    {
        // One sensor with two records, which gives the expected counts (1, 2, 1) together with the
        // log below.
        await Uploads.SensorWithRecords(SensorManager.Instance, 100, 200);
        var page = await OnMain(() =>
        {
            SensorDb.Connection.Insert(new SensorLog { SensorID = 1, Text = "log" });
            var about = new AboutPage();
            // The page takes its counts when it appears, so SendAppearing must come before they
            // are read.
            about.SendAppearing();
            return about;
        });
        Assert.Equal((1, 2, 1), (page.SensorCount, page.SensorRecordCount, page.SensorLogCount));

        // Clearing empties all three tables and also removes the sensors from SensorManager's
        // list.
        await OnMain(() => page.ClearInternalDatabase.Execute(null));

        Assert.Equal((0, 0, 0), (page.SensorCount, page.SensorRecordCount, page.SensorLogCount));
        Assert.Empty(SensorManager.Instance.Sensors);
        Assert.Equal(0, Count("Sensor"));
    }

    [Fact]
    public async Task Settings_typed_into_the_page_are_kept_for_the_next_start()
    {
        await OnMain(() =>
        {
            // The first EntryCell holds the server and the second the minutes between syncs.
            var cells = Program.Elements(new SettingsPage()).OfType<EntryCell>().ToList();
            cells[0].Text = "hive.example";
            cells[1].Text = "5";
        });

        // Fresh pages read the values back, so setting them on the first page persisted them.
        var shown = await OnMain(() => Program.Elements(new SettingsPage()).OfType<EntryCell>().Select(c => c.Text).ToList());
        Assert.Equal(new[] { "hive.example", "5" }, shown);
        // Settings are written as Key=Value lines into preferences.txt under XDG_DATA_HOME.
        Assert.Equal(new[] { "Server=hive.example", "MinutesBetweenSync=5" }, File.ReadAllLines(
            Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "preferences.txt")));
    }

    [Fact]
    public async Task Network_regained_resyncs_each_sensor_and_restarts_the_failed_sender()
    {
        InRange("AA:BB:CC:00:00:01 heart 1.2.0", Heart1);
        // The test starts from a finished collect and a failed sender, so the restart after the
        // network returns can be seen.
        await WaitUntil(() => Found("AA:BB:CC:00:00:01")?.CollectorState == CollectorState.Finished && SensorManager.Instance.SenderFailed);
        // Earlier requests are cleared so that the wait below sees only requests made after the
        // network returns.
        lock (Server)
            ServerRequests.Clear();

        await OnMain(() =>
        {
            // Going from no access to Internet access is the change that triggers the resync.
            Connectivity.NetworkAccess = NetworkAccess.None;
            Connectivity.NetworkAccess = NetworkAccess.Internet;
        });

        await WaitUntil(() => { lock (Server) return ServerRequests.Contains("AA:BB:CC:00:00:01"); });
        // The sender counts as restarted once it is sending again or has failed again.
        await WaitUntil(() => SensorManager.Instance.IsSending || SensorManager.Instance.SenderFailed);
        Assert.True(SensorManager.Instance.IsConnectedToInternet);
    }

    [Fact]
    public async Task Sleep_stops_collecting_and_resume_starts_again()
    {
        // The app is paused before the sensor comes in range.
        await OnMain(() => Activity.PerformPause());
        InRange("AA:BB:CC:00:00:01 heart 1.2.0", Heart1);
        await WaitUntil(() => Found("AA:BB:CC:00:00:01") != null);
        // The sensor is already found; the delay gives a paused app time in which it must not
        // collect.
        await Task.Delay(2500);
        Assert.False(await OnMain(() => Found("AA:BB:CC:00:00:01").IsCollecting || Count(nameof(SensorRecord)) > 0));

        await OnMain(() => Activity.PerformResume());

        // Resuming collects the one record that was held back.
        await WaitUntil(() => Count(nameof(SensorRecord)) == 1 && Found("AA:BB:CC:00:00:01").CollectorState == CollectorState.Finished);
    }

    [Fact]
    public async Task Database_upgrade_keeps_the_data_across_a_schema_change()
    {
        var file = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "data.db3");
        // Closes the app's connection, deletes the data file and recreates it from the given SQL,
        // which mimics a data file written by an older schema.
        async Task OldDataFile(params string[] statements)
        {
            await OnMain(() => SensorDb.Connection.Dispose());
            File.Delete(file);
            using var old = new SQLite.SQLiteConnection(file);
            foreach (var statement in statements)
                old.Execute(statement);
        }

        // The old SensorRecord table has an extra Gone column and no Sync column.
        await OldDataFile(
            "CREATE TABLE [SensorRecord] ([ID] integer primary key autoincrement, [SensorID] integer, [Time] integer, [Data] blob, [Gone] varchar)",
            "INSERT INTO [SensorRecord] ([SensorID], [Time], [Data], [Gone]) VALUES (7, 100, x'0102', 'x')");

        SensorDb.Initialize();

        var record = Assert.Single(SensorDb.Connection.Table<SensorRecord>().ToList());
        // Matching columns are copied, Gone is dropped and the new Sync column starts false.
        Assert.Equal((7, 100u, false), (record.SensorID, record.Time, record.Sync));
        Assert.Equal(new byte[] { 1, 2 }, record.Data);
        // The Sensor table, absent from the old file, is created empty.
        Assert.Equal(0, Count("Sensor"));

        // A row that the new schema can't take stops the upgrade, and the data file keeps it.
        await OldDataFile("CREATE TABLE [SensorLog] ([ID] varchar primary key, [Text] varchar)", "INSERT INTO [SensorLog] VALUES ('a', 'kept')");
        Assert.ThrowsAny<SQLite.SQLiteException>(SensorDb.Initialize);
        // The connection is closed so that the data file can be opened directly to check that it
        // still holds the row.
        SensorDb.Connection.Dispose();
        using (var kept = new SQLite.SQLiteConnection(file))
            Assert.Equal("kept", kept.ExecuteScalar<string>("SELECT [Text] FROM [SensorLog]"));
    }

    [Fact]
    public async Task Rotation_to_landscape_locks_the_flyout_open()
    {
        // Sets the display orientation, lays out the Shell at the given size and returns the
        // flyout behavior of each Shell item.
        async Task<FlyoutBehavior[]> Rotate(DisplayOrientation orientation, int width, int height) => await OnMain(() =>
        {
            DeviceDisplay.MainDisplayInfo = new DisplayInfo(orientation);
            Shell.Current.Layout(new Rectangle(0, 0, width, height));
            return Shell.Current.Items.Select(Shell.GetFlyoutBehavior).ToArray();
        });

        // Landscape at 800 by 400 locks every flyout open; portrait at 400 by 800 turns them back
        // into flyouts.
        Assert.All(await Rotate(DisplayOrientation.Landscape, 800, 400), b => Assert.Equal(FlyoutBehavior.Locked, b));
        Assert.All(await Rotate(DisplayOrientation.Portrait, 400, 800), b => Assert.Equal(FlyoutBehavior.Flyout, b));
    }
}

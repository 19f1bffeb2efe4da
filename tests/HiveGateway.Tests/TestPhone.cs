using System.Net;
using System.Net.Http;
using HiveBluetooth;
using HiveGateway;
using HiveGateway.Droid;
using HiveGateway.Models;
using HiveGateway.Services;
using Newtonsoft.Json;
using Phone;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HiveGateway.Tests;

/// <summary>
/// The app, started once for all tests as the phone starts it: its main loop, its radio and MainActivity. The
/// monitoring server's API is answered from Server.
/// </summary>
static class TestPhone
{
    public static readonly MainLoop Loop = new();
    public static readonly Radio Radio = new(Loop, new List<SimulatedSensor>());
    public static readonly MainActivity Activity = new();
    public static readonly Dictionary<string, SensorInfo> Server = new(StringComparer.OrdinalIgnoreCase);
    public static readonly List<string> ServerRequests = new();
    public static TimeSpan ServerDelay;

    static TestPhone()
    {
        NewDataFolder();
        Settings.Instance.Server = "server.invalid";
        Program.LoadManifest();
        new Thread(Loop.Run) { IsBackground = true }.Start();
        DependencyService.RegisterSingleton<IBle>(Radio);
        DependencyService.Register<IClientHandler, ApiHandler>();
        // What runs on the main thread must not wait for this constructor.
        var activity = Activity;
        OnMain(() => activity.PerformCreate(null)).Wait();
    }

    /// <summary>
    /// Each test has its own data folder and database, the phone's switches on, no sensors around.
    /// </summary>
    public static void Fresh() => OnMain(() =>
    {
        NewDataFolder();
        Settings.Instance.Server = "server.invalid";
        Android.Bluetooth.BluetoothAdapter.DefaultAdapter.IsEnabled = true;
        Android.Locations.LocationManager.Default.IsLocationEnabled = true;
        SensorDb.Initialize();
        SensorManager.Instance.Sensors.Clear();
        Radio.Sensors.Clear();
        ServerDelay = TimeSpan.Zero;
        lock (Server)
        {
            Server.Clear();
            ServerRequests.Clear();
        }
    }).Wait();

    public static void NewDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("hive-tests").FullName);

    public static Task OnMain(Action action) => OnMain(() => { action(); return Task.FromResult(0); });

    public static Task OnMain(Func<Task> function) => OnMain(async () => { await function(); return 0; });

    public static Task<T> OnMain<T>(Func<T> function) => OnMain(() => Task.FromResult(function()));

    public static Task<T> OnMain<T>(Func<Task<T>> function)
    {
        var result = new TaskCompletionSource<T>();
        Loop.Post(async _ =>
        {
            try
            {
                result.SetResult(await function());
            }
            catch (Exception e)
            {
                result.SetException(e);
            }
        }, null);
        return result.Task;
    }

    /// <summary>
    /// Waits, checking on the main thread, until the condition holds; fails after the timeout.
    /// </summary>
    public static async Task WaitUntil(Func<bool> condition, int seconds = 20)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); !await OnMain(condition);)
        {
            Assert.True(DateTime.Now < end, "timed out waiting");
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// A simulated sensor in range of the phone: "ADDRESS TYPE FIRMWARE [KEY]" and its payloads in hex.
    /// </summary>
    public static SimulatedSensor InRange(string sensor, params string[] records)
    {
        var simulated = new SimulatedSensor(sensor.Split(' '));
        simulated.Records.AddRange(records.Select(Convert.FromHexString));
        OnMain(() => Radio.Sensors.Add(simulated)).Wait();
        return simulated;
    }

    public static Services.Sensor Found(string address) =>
        SensorManager.Instance.Sensors.FirstOrDefault(s => s.Address != null && Extensions.ByteArrayExtensions.ToHexString(s.Address, true, true) == address);

    public static int Count(string table) => SensorDb.Connection.ExecuteScalar<int>($"SELECT COUNT(*) FROM [{table}]");

    /// <summary>
    /// The monitoring server's GET api/sensors/{address}, after ServerDelay: the SensorInfo in Server, else 404.
    /// </summary>
    class ApiHandler : IClientHandler
    {
        public HttpClientHandler GetClientHandler() => new Handler();

        class Handler : HttpClientHandler
        {
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                await Task.Delay(ServerDelay, cancellationToken);
                var address = request.RequestUri.Segments.Last();
                lock (Server)
                {
                    ServerRequests.Add(address);
                    return Server.TryGetValue(address, out var info)
                        ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonConvert.SerializeObject(info)) }
                        : new HttpResponseMessage(HttpStatusCode.NotFound);
                }
            }
        }
    }
}

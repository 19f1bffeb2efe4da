/*
 * Tracks the app's sensors and drives Bluetooth collection from them. StartAsync loads the stored
 * sensors along with their newest, last-synced and first-unsynced records, starts the sender,
 * updates the names, and then subscribes to adapter changes. While an adapter is available, a
 * one-second timer calls Schedule, which starts up to three collections based on sensor state, or
 * starts scanning when none are running. Scan results create or update sensors and trigger another
 * scheduling pass. A separate TLS connection runs a Sender object, and a 15-minute delay
 * repeatedly retries all sensors.
 */
using HiveBluetooth;
using HiveGateway.Models;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Plugin.DeviceInfo;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace HiveGateway.Services
{
    public sealed class SensorManager : BindableObject
    {
        /// <summary>
        /// Constructing the instance also starts the first auto-retry delay.
        /// </summary>
        public static readonly SensorManager Instance = new SensorManager();

        public static readonly BindableProperty IsRefreshingProperty = BindableProperty.Create(
            "IsRefreshing", typeof(bool), typeof(SensorManager), false, BindingMode.OneWay);

        public static readonly BindableProperty IsSendingProperty = BindableProperty.Create(
            "IsSending", typeof(bool), typeof(SensorManager), false, BindingMode.OneWay);

        private bool _isBluetoothRunning = false;
        public bool IsBluetoothRunning
        {
            get { return _isBluetoothRunning; }
            // Also raises change events for the derived properties, so bindings to IsScanning and
            // the negated flags stay current.
            set
            {
                _isBluetoothRunning = value;
                OnPropertyChanged(nameof(IsBluetoothRunning));
                OnPropertyChanged(nameof(IsNotBluetoothRunning));
                OnPropertyChanged(nameof(IsScanning));
                OnPropertyChanged(nameof(IsNotScanning));
            }
        }
        public bool IsNotBluetoothRunning
        {
            get
            {
                return !IsBluetoothRunning;
            }
        }
        
        private bool _isLocationRunning = false;
        public bool IsLocationRunning
        {
            get { return _isLocationRunning; }
            set
            {
                _isLocationRunning = value;

                OnPropertyChanged(nameof(IsLocationRunning));
                OnPropertyChanged(nameof(IsNotLocationRunning));
                OnPropertyChanged(nameof(IsScanning));
                OnPropertyChanged(nameof(IsNotScanning));
            }
        }
        public bool IsNotLocationRunning
        {
            get
            {
                return !IsLocationRunning;
            }
        }
  
        /// <summary>
        /// True only when Bluetooth is running and location is on; Schedule sets location to true
        /// on platforms other than Android.
        /// </summary>
        public bool IsScanning => IsBluetoothRunning && IsLocationRunning;
        public bool IsNotScanning => !IsScanning;

        /// <summary>
        /// Reassigned on every AutoRetryAsync call; RetryCommand aborts the pending delay before
        /// starting another one.
        /// </summary>
        private ResettableDelay _autoRetryDelay;

        public bool IsConnectedToInternet { get; set; }
        public bool IsRefreshing
        {
            get { return (bool)GetValue(IsRefreshingProperty); }
            private set { SetValue(IsRefreshingProperty, value); }
        }

        public bool IsSending
        {
            get { return (bool)GetValue(IsSendingProperty); }
            private set { SetValue(IsSendingProperty, value); }
        }

        /// <summary>
        /// False while connecting, because sender is only assigned after the TLS handshake
        /// completes.
        /// </summary>
        public bool IsSenderAvailable { get { return IsSending && sender != null; } }

        public bool SenderFailed { get; private set; }

        public ObservableCollection<Sensor> Sensors { get; } = new ObservableCollection<Sensor>();
        /// <summary>
        /// Maps database row IDs to sensor objects; it is filled alongside Sensors both at load and
        /// on discovery.
        /// </summary>
        private Dictionary<int, Sensor> sensorIdMap = new Dictionary<int, Sensor>();

        public ICommand RetryCommand { get; private set; }

        public SensorManager()
        {
            BleOperationQueueConfiguration.DefaultTimeoutMs = Sensor.BtOperationTimeoutMs;

            // Retries each sensor and starts the name updates without awaiting them, so
            // IsRefreshing turns false before those updates finish. It then restarts the 15-minute
            // delay.
            RetryCommand = new Command(() =>
            {
                IsRefreshing = true;
                foreach (var s in Sensors)
                {
                    s.Retry();
                }
                UpdateSensorNames();
                IsRefreshing = false;
                _autoRetryDelay.Abort();
                AutoRetryAsync();
            });

            AutoRetryAsync();
        }

        private async Task AutoRetryAsync()
        {
            _autoRetryDelay = new ResettableDelay(TimeSpan.FromMinutes(15));
            // When the awaited delay yields true, the command runs and itself starts the next
            // delay, so the retries form a chain.
            if (await _autoRetryDelay)
            {
                RetryCommand.Execute(null);
            }
        }

        public Sensor GetById(int id)
        {
            Sensor sensor;
            // Returns null for an unknown ID, because TryGetValue leaves the out value at its
            // default.
            sensorIdMap.TryGetValue(id, out sensor);
            return sensor;
        }

        /// <summary>
        /// Sensors whose name update is in progress.
        /// </summary>
        private HashSet<Sensor> updatingNames = new HashSet<Sensor>();

        /// <summary>
        /// Devices whose sensor is being created, so their next advertisements add no second one.
        /// </summary>
        private HashSet<Guid> creatingSensors = new HashSet<Guid>();

        internal async Task UpdateSensorName(Sensor sensor)
        {
            if (!sensor.HasAddress)
            {
                return;
            }
            // Add fails for a sensor that is already in the set, so overlapping calls don't run
            // TryUpdateName twice for it. The finally block removes the sensor even if the update
            // throws.
            if (!updatingNames.Add(sensor))
            {
                return;
            }
            try
            {
                await sensor.TryUpdateName();
            }
            finally
            {
                updatingNames.Remove(sensor);
            }
        }

        private async Task UpdateSensorNames()
        {
            // Awaits each sensor in turn, so names are updated one at a time.
            foreach (var sensor in Sensors)
            {
                await UpdateSensorName(sensor);
            }
        }

        private async Task<Sensor> CreateSensorAsync(Models.Sensor sensor, SensorRecord last, SensorRecord lastSent, SensorRecord nextToSend)
        {
            // The server sync is awaited before the object is returned, so callers add it to
            // Sensors only after the sync.
            var obj = new Sensor(this, sensor, last, lastSent, nextToSend);
            await obj.TrySyncWithServer();
            return obj;
        }

        /// <summary>
        /// Pairs each advertisement with the sample time taken when it arrived.
        /// </summary>
        struct Scan
        {
            public long time;
            public IBleAdvertisement adv;
        }

        private async void OnAdapterChanged(IBleAdapter adapter)
        {
            // Any other adapter state leaves everything unchanged.
            switch (adapter.State)
            {
                case BleAdapterState.Available:
                    IsBluetoothRunning = true;
                    // Storing the adapter lets the timer and Schedule proceed. Schedule is called
                    // at once, so work starts without waiting a second.
                    readyAdapter = adapter;

                    StartTimer();
                    Schedule();

                    break;
                case BleAdapterState.NotAvailable:
                    IsBluetoothRunning = false;
                    // Cleared before the prompt, which may turn the adapter on while it is awaited.
                    StopScanning();
                    readyAdapter = null;

                    await TryEnableBluetoothAsync();

                    break;
            }
        }

        /// <summary>
        /// Prevents a second one-second timer from starting; it is cleared when the timer ends.
        /// </summary>
        private bool scheduleTimerRunning;

        private IBleAdapter readyAdapter;

        /// <summary>
        /// Subscription to the scan stream; a non-null value means scanning is active.
        /// </summary>
        System.IDisposable scanner;

        private void StartScanning(IBleAdapter adapter)
        {
            if (scanner == null)
            {
                // Retry resubscribes to the adapter's scan after an error, and each advertisement
                // is stamped with SampleTime.Now as it arrives.
                scanner = adapter.Scan()
                    .Retry()
                    .Select(adv => new Scan
                    {
                        time = SampleTime.Now,
                        adv = adv,
                    })
                    .Subscribe(OnScanResult, OnScanError);
            }
        }

        private void StopScanning()
        {
            if (scanner != null)
            {
                scanner.Dispose();
                scanner = null;
            }
        }

        private void StartTimer()
        {
            if (!scheduleTimerRunning)
            {
                scheduleTimerRunning = true;

                // The timer keeps firing while scheduling is enabled and an adapter is ready.
                // Returning false ends it and clears the flag, so StartTimer can start a new one
                // later.
                Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                {
                    if (enabled && readyAdapter != null)
                    {
                        Schedule();

                        return true;
                    }
                    return scheduleTimerRunning = false;
                });
            }
        }

        internal void Schedule()
        {
            // On Android the location state is polled on every call, and IsScanning requires it.
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                IsLocationRunning = DependencyService.Get<ILocationManager>().IsLocationEnabled();
            }
            else
            {
                IsLocationRunning = true;
            }

            if (IsScanning && enabled && readyAdapter != null)
            {
                ScheduleImpl();
            }
        }

        /// <summary>
        /// Upper limit on how many sensors collect at once.
        /// </summary>
        const int ParallelCollections = 3;

        /// <summary>
        /// Counts the running collections and advances sensor states, then fills free slots by
        /// priority: DFU sensors first, then Ready ones. Found sensors are started only when
        /// something is already collecting. Any reset in progress holds back both Ready and Found
        /// sensors.
        /// </summary>
        private void ScheduleImpl()
        {
            var collectors = 0;

            // Shares the collectors count with the enclosing method, so the limit holds across all
            // three calls.
            void StartCollectors(CollectorState state)
            {
                foreach (var sensor in Sensors.Where(s => s.CollectorState == state && !s.IsCollecting))
                {
                    var timeSinceLast = sensor.LastSensorSyncTime.HasValue ? DateTime.Now - sensor.LastSensorSyncTime.Value : (TimeSpan?)null;

                    // A sensor that never synced is always eligible. For example, with
                    // MinutesBetweenSync at 10, a sensor last synced 12 minutes ago is collected
                    // and one synced 5 minutes ago is skipped.
                    if (sensor.LastSensorSyncTime == null || timeSinceLast > TimeSpan.FromMinutes(Settings.Instance.MinutesBetweenSync))
                    {
                        sensor.Collect();
                        // Stops at the limit: with one sensor already collecting, two more start
                        // and then the loop returns.
                        if (++collectors >= ParallelCollections)
                        {
                            return;
                        }
                    }
                }
            }

            var needReset = false;
            var needDFU = false;

            foreach (var s in Sensors)
            {
                if (s.IsCollecting)
                {
                    collectors++;
                }

                switch (s.CollectorState)
                {
                    case CollectorState.Resetting: needReset = true; break;
                    case CollectorState.SearchingDFU:
                        // A sensor that has searched for DFU for less than 3 seconds counts as a
                        // reset, which holds back Ready and Found collections.
                        if (s.SameStateMilliseconds < 3000)
                        {
                            needReset = true;
                        }
                        break;
                    case CollectorState.DFU:
                        needDFU = true;
                        break;
                    case CollectorState.Found:
                        // A Found sensor becomes Ready after 1.5 seconds in that state, so it
                        // joins the Ready pass later in this same call.
                        if (s.SameStateMilliseconds > 1500)
                        {
                            s.CollectorState = CollectorState.Ready;
                        }
                        break;
                }
            }

            if (collectors < ParallelCollections)
            {
                if (needDFU)
                {
                    StartCollectors(CollectorState.DFU);
                }
                if (!needReset && collectors < ParallelCollections)
                {
                    StartCollectors(CollectorState.Ready);
                }
                if (!needReset && collectors > 0 && collectors < ParallelCollections)
                {
                    StartCollectors(CollectorState.Found);
                }
            }

            if (collectors == 0)
            {
                // Starts scanning when nothing is collecting; the call does nothing if a scan is
                // already active.
                StartScanning(readyAdapter);
            }
        }

        private async void OnScanResult(Scan scan)
        {
            var adv = scan.adv;

            // Manufacturer data is parsed first; when that yields null, the local name decides the
            // sensor type.
            var ad = AdvertisementData.Parse(adv[BleAdvertisementRecord.ManufacturerSpecificData]);

            // Sensors are matched by their device UUID.
            var sensor = Sensors.FirstOrDefault(s => s.Guid == adv.Device.Uuid);
            if (sensor == null)
            {
                SensorType type;
                string name;

                if (ad == null)
                {
                    var nameBytes = adv[BleAdvertisementRecord.CompleteLocalName];
                    if (nameBytes == null)
                    {
                        return;
                    }

                    var localName = Encoding.ASCII.GetString(nameBytes);

                    // Without manufacturer data, only names beginning with one of the two prefixes
                    // are accepted, ignoring case; any other device is ignored.
                    if (localName.StartsWith("Hive Heart", StringComparison.OrdinalIgnoreCase))
                    {
                        type = SensorType.Internal;
                    }
                    else if (localName.StartsWith("Hive Scale", StringComparison.OrdinalIgnoreCase))
                    {
                        type = SensorType.External;
                    }
                    else
                    {
                        return;
                    }
                    name = Sensor.GetDefaultName(type);
                }
                else
                {
                    type = ad.Type;
                    name = ad.SensorTypeName;
                }

                // Checked before the first await below. While CreateSensorAsync waits for its
                // server sync, further advertisements from the same device find no sensor in the
                // list yet, and this set turns them away.
                if (!creatingSensors.Add(adv.Device.Uuid))
                {
                    return;
                }

                var data = new Models.Sensor
                {
                    Guid = adv.Device.Uuid,
                    Name = name,
                    Type = type,
                };
                // Insert fills in data.ID, which keys sensorIdMap below.
                SensorDb.Connection.Insert(data);
                Sensors.Add(sensor = await CreateSensorAsync(data, null, null, null));
                sensorIdMap[data.ID] = sensor;
                creatingSensors.Remove(adv.Device.Uuid);
                // Not awaited, so the name update runs while this advertisement continues to be
                // processed.
                UpdateSensorName(sensor);
            }
            if (sensor == null)
            {
                return;
            }
            // When the advertisement comes from a different device object than the one stored, the
            // sensor switches to the new one.
            if (sensor.Device != adv.Device)
            {
                sensor.UpdateDevice(adv.Device);
            }

            sensor.Update(adv, scan.time, ad);

            // Every advertisement triggers a scheduling pass, in addition to the one-second timer.
            Schedule();
        }

        private void OnScanError(Exception e)
        {
            Console.WriteLine(string.Format("Error while scanning for devices: {0}", e));
        }

        /// <summary>
        /// started guards the one-time load. enabled is set by StartAsync, cleared by Stop, and
        /// gates the timer and Schedule.
        /// </summary>
        private bool started = false;
        private bool enabled = false;

        public async Task StartAsync()
        {
            enabled = true;

            // Loading happens only once; later calls just re-enable scheduling and prompt for
            // Bluetooth again.
            if (!started)
            {
                started = true;
                foreach (var sensor in SensorDb.Connection.Query<Models.Sensor>("SELECT * FROM [Sensor]"))
                {
                    // Rows with a zero class byte get the ClassHive flag ORed in. This changes
                    // only the loaded object, not the stored row.
                    if (sensor.ClassByte == 0)
                    {
                        sensor.Type |= SensorType.ClassHive;
                    }
                    // Fetches the newest record. If it is unsynced, the newest synced record and
                    // the oldest unsynced record are fetched too, so sending can resume from the
                    // first pending one. If it is already synced, it serves as lastSent and
                    // nextToSend stays null.
                    var last = SensorDb.Connection.FindWithQuery<SensorRecord>("SELECT * FROM [SensorRecord] WHERE [SensorID] = ? ORDER BY [Time] DESC LIMIT 1", sensor.ID);
                    SensorRecord lastSent = last;
                    SensorRecord nextToSend = null;

                    if (lastSent != null && !lastSent.Sync)
                    {
                        lastSent = SensorDb.Connection.FindWithQuery<SensorRecord>("SELECT * FROM [SensorRecord] WHERE [SensorID] = ? AND [Sync] = 1 ORDER BY [Time] DESC LIMIT 1", sensor.ID);
                        nextToSend = SensorDb.Connection.FindWithQuery<SensorRecord>("SELECT * FROM [SensorRecord] WHERE [SensorID] = ? AND [Sync] = 0 ORDER BY [Time] LIMIT 1", sensor.ID);
                    }

                    var obj = await CreateSensorAsync(sensor, last, lastSent, nextToSend);
                    Sensors.Add(obj);
                    sensorIdMap[sensor.ID] = obj;
                }

                // The sender starts before the name updates and the Bluetooth subscription, so it
                // runs even when no adapter is available.
                StartSender();

                await UpdateSensorNames();

                var ble = DependencyService.Get<IBle>();
                ble.WhenAdapterChanges().Subscribe(OnAdapterChanged);
            }
            if (!IsBluetoothRunning)
            {
                await TryEnableBluetoothAsync();
            }
        }

        async Task TryEnableBluetoothAsync()
        {
            if (!IsBluetoothRunning)
            {
                var btService = DependencyService.Get<IBluetoothController>();
                // Declared outside the try, so the crash report shows whether the permission
                // request returned before the failure.
                bool? permissionResult = null;
                try
                {
                    permissionResult = await btService.GetPermissionAsync();
                    await btService.EnableOrShowAlertAsync();
                }
                catch (Exception ex)
                {
                    Crashes.TrackError(ex, new Dictionary<string, string>
                    {
                        { "PermResult", permissionResult?.ToString() },
                    });
                }
            }
        }

        public void Stop()
        {
            // Only clears the flag: the timer ends on its next tick and no new work is scheduled,
            // while the current scan subscription and collections are left as they are.
            enabled = false;
        }

        Sender sender = null;

        public void StartSender()
        {
            // Opens a connection when none is active. Otherwise it calls Hit on the running
            // sender, which is still null while connecting, so nothing happens in that case.
            if (!IsSending)
            {
                Sender();
            }
            else
            {
                sender?.Hit();
            }
        }

        private async void Sender()
        {
            // IsSending is set before the first await, so any call made while a connection is in
            // progress returns here.
            if (IsSending)
            {
                return;
            }

            SenderFailed = false;
            IsSending = true;

            try
            {
                //get hostname
                string host = Settings.Instance.Server;
                System.Console.WriteLine("Sender connecting to " + host);
                using (var tcp = new TcpClient())
                {
                    // Connects to port 32359 on the configured server, and the TLS handshake uses
                    // the same host name with default certificate validation.
                    await tcp.ConnectAsync(host, 32359);

                    using (var tls = new SslStream(tcp.GetStream(), false))
                    {
                        await tls.AuthenticateAsClientAsync(host);

                        using (var buffered = new System.IO.BufferedStream(tls))
                        {
                            System.Console.WriteLine("Sender running");
                            // Run is awaited while the streams stay open; they close when it
                            // returns or throws.
                            await (sender = new Sender(this, tls, buffered)).Run();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(string.Format("Sender crashed: {0}", ex));
                // A failure is only recorded in SenderFailed; nothing here retries the connection.
                SenderFailed = true;
            }
            finally
            {
                // Resets the state on every exit, so StartSender can open a new connection.
                sender = null;
                IsSending = false;
                System.Console.WriteLine("Sender finished");
            }
        }
    }
}

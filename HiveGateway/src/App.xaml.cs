/*
 * Boots the app: it sets the default culture from the OS, builds the shell page, and wires
 * connectivity and unhandled-exception handlers. On start and resume, once Bluetooth permission is
 * granted, it runs the shared sensor manager, and on sleep it stops it. When internet access
 * returns, each sensor is synced with the server in turn, and the sender is restarted if it had
 * failed.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using HiveGateway.Services;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace HiveGateway
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App
    {
        private readonly SensorManager _sensorManager = SensorManager.Instance;

        public App()
        {
            // The culture is set before InitializeComponent, so the page and its resources are
            // built under the OS culture.
            var culture = SafeGetCulture(DependencyService.Get<IOsCulture>().GetCultureName());
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            InitializeComponent();
            MainPage = new AppShell();
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;
        }

        private async void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            if (e.NetworkAccess == NetworkAccess.Internet)
            {
                _sensorManager.IsConnectedToInternet = true;
                // Each sensor is awaited before the next, so syncs run one at a time, not in
                // parallel.
                for (var i = 0; i < _sensorManager.Sensors.Count; i++)
                {
                    await _sensorManager.Sensors[i].TrySyncWithServer();
                }
                // The sender is restarted only after every sensor sync has finished.
                if (_sensorManager.SenderFailed)
                    _sensorManager.StartSender();
                return;
            }
            // This line is only reached when access is not Internet, so it always stores false.
            _sensorManager.IsConnectedToInternet = e.NetworkAccess == NetworkAccess.Internet;
        }

        void TaskSchedulerOnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Crashes.TrackError(e.Exception);
        }

        void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Crashes.TrackError((Exception)e.ExceptionObject);
        }

        protected override async void OnStart()
        {
            AppCenter.Start(
                "android=<android-app-secret>;" + 
                "ios=<ios-app-secret>;",
                typeof(Analytics), typeof(Crashes));
            // The database is initialized before the manager starts, and both wait on Bluetooth
            // permission.
            if (await DependencyService.Get<IBluetoothController>().GetPermissionAsync())
            {
                SensorDb.Initialize();
                _sensorManager.StartAsync();
            }
        }

        protected override void OnSleep()
        {
            _sensorManager.Stop();
        }

        protected override async void OnResume()
        {
            // Unlike OnStart, resuming does not initialize the database again.
            if (await DependencyService.Get<IBluetoothController>().GetPermissionAsync())
            {
                _sensorManager.StartAsync();
                if (_sensorManager.SenderFailed)
                    _sensorManager.StartSender();
            }
        }


        /// <summary>
        /// Falls back to the current culture when the OS name is not recognised and GetCultureInfo
        /// throws.
        /// </summary>
        static CultureInfo SafeGetCulture(string name)
        {
            try
            {
                return CultureInfo.GetCultureInfo(name);
            }
            catch {}
            return CultureInfo.CurrentCulture;
        }
    }
}

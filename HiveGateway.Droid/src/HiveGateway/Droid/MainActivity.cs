/*
 * Starts the Android app. It initialises Xamarin.Forms, keeps the system's Bluetooth manager,
 * location manager and content resolver in static properties, registers the platform services with
 * the DependencyService, and then loads the shared App.
 */
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace HiveGateway.Droid
{
    [Activity(Label = "HiveGateway", Icon = "@drawable/BeeAlpha", MainLauncher = true)]
    public class MainActivity : FormsAppCompatActivity
    {
        public static BluetoothManager BluetoothManager { get; private set; }

        public static ContentResolver ContentResolverPublic { get; private set; }

        public static Android.Locations.LocationManager LocationManager { get; private set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Forms.Init(this, savedInstanceState);

            BluetoothManager = (BluetoothManager)GetSystemService(BluetoothService);
            LocationManager = (Android.Locations.LocationManager)GetSystemService(LocationService);
            ContentResolverPublic = ContentResolver;

            // These registrations run before new App() is constructed, so the app's startup code
            // can already resolve them through the DependencyService.
            DependencyService.Register<IBluetoothController, BluetoothController>();
            DependencyService.Register<ILocationManager, LocationManager>();
            DependencyService.Register<IOsCulture, OsCulture>();

            LoadApplication(new App());
        }
    }
}

// Stand-in for Mono.Android: the members of the Android API that the Droid head calls. The device states
// they report (Bluetooth adapter, location) are the phone's, which sets them.
using System;
using System.Globalization;
using Android.Bluetooth;
using Android.OS;

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }

    public enum BuildVersionCodes
    {
        P = 28,
        Tiramisu = 33,
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Always API 33 in this stub, whereas Android reports the device's own API level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
        }
    }
}

namespace Android.Bluetooth
{
    public class BluetoothAdapter
    {
        bool enabled = true;

        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

        /// <summary>
        /// Raised when the radio turns on or off, as Android broadcasts ACTION_STATE_CHANGED.
        /// </summary>
        public event EventHandler StateChanged;

        public bool IsEnabled
        {
            get => enabled;
            set
            {
                if (enabled == value)
                    return;
                enabled = value;
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Starts turning the radio on; it is on a moment later, as on Android.
        /// </summary>
        public bool Enable()
        {
            System.Threading.Tasks.Task.Delay(1000).ContinueWith(_ => IsEnabled = true);
            return true;
        }
    }

    public class BluetoothManager
    {
        public BluetoothAdapter Adapter => BluetoothAdapter.DefaultAdapter;
    }
}

namespace Android.Locations
{
    public class LocationManager
    {
        public static LocationManager Default { get; } = new LocationManager();

        public bool IsLocationEnabled { get; set; } = true;
    }
}

namespace Android.Content
{
    public class ContentResolver
    {
    }

    public class Context
    {
        public const string BluetoothService = "bluetooth";
        public const string LocationService = "location";

        public ContentResolver ContentResolver { get; } = new ContentResolver();

        public object GetSystemService(string name)
        {
            switch (name)
            {
                case BluetoothService: return new BluetoothManager();
                case LocationService: return Locations.LocationManager.Default;
                default: return null;
            }
        }
    }
}

namespace Android.Provider
{
    public enum SecurityLocationMode
    {
        Off = 0,
        SensorsOnly = 1,
        BatterySaving = 2,
        HighAccuracy = 3,
    }

    public static class Settings
    {
        public static class Secure
        {
            public const string LocationMode = "location_mode";

            /// <summary>
            /// This stub ignores the resolver and knows only location_mode. It answers HighAccuracy
            /// or Off from LocationManager.Default, and the default for any other name. Android
            /// reads the named secure setting and can also report SensorsOnly or BatterySaving.
            /// </summary>
            public static int GetInt(Content.ContentResolver resolver, string name, int def)
            {
                if (name != LocationMode)
                    return def;
                return (int)(Locations.LocationManager.Default.IsLocationEnabled ? SecurityLocationMode.HighAccuracy : SecurityLocationMode.Off);
            }
        }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public bool MainLauncher { get; set; }
    }

    public class Activity : Content.Context
    {
        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnResume()
        {
        }

        // What Android's activity thread calls; the phone calls them here.
        public void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);
        public void PerformPause() => OnPause();
        public void PerformResume() => OnResume();
    }
}

namespace Java.Util
{
    public class Locale
    {
        readonly string tag;

        Locale(string tag) => this.tag = tag;

        /// <summary>
        /// The phone's locale, taken from this machine's.
        /// </summary>
        public static Locale Default => new Locale(CultureInfo.CurrentCulture.Name);

        public string ToLanguageTag() => tag;
    }
}

namespace Xamarin.Android.Net
{
    public class AndroidClientHandler : System.Net.Http.HttpClientHandler
    {
    }
}

// Stand-in for Xamarin.Essentials: its served build throws NotImplementedInReferenceAssemblyException on this
// platform for every call the app makes. Only the members the app calls are here; the device states they
// report belong to the phone, which sets them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        /// <summary>
        /// These start empty in this stub until set; Xamarin.Essentials reads them from the
        /// installed app package.
        /// </summary>
        public static string Name { get; set; } = "";
        public static string VersionString { get; set; } = "";
        public static string BuildString { get; set; } = "";
    }

    public sealed class DevicePlatform
    {
        public static DevicePlatform Android { get; } = new DevicePlatform("Android");

        readonly string name;

        DevicePlatform(string name) => this.name = name;

        public override string ToString() => name;
    }

    public static class DeviceInfo
    {
        public static DevicePlatform Platform => DevicePlatform.Android;
        /// <summary>
        /// Model and VersionString start empty in this stub until set; Xamarin.Essentials reports
        /// the phone's model and Android version.
        /// </summary>
        public static string Model { get; set; } = "";
        public static string VersionString { get; set; } = "";
    }

    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access) => NetworkAccess = access;

        public NetworkAccess NetworkAccess { get; }
    }

    public static class Connectivity
    {
        static NetworkAccess access = NetworkAccess.Internet;

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        /// <summary>
        /// Setting a different value raises ConnectivityChanged, as the system's broadcast does.
        /// </summary>
        public static NetworkAccess NetworkAccess
        {
            get => access;
            set
            {
                if (access == value)
                    return;
                access = value;
                ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(value));
            }
        }
    }

    public enum DisplayOrientation { Unknown, Portrait, Landscape }

    public struct DisplayInfo
    {
        public DisplayInfo(DisplayOrientation orientation) => Orientation = orientation;

        public DisplayOrientation Orientation { get; }
    }

    public static class DeviceDisplay
    {
        public static DisplayInfo MainDisplayInfo { get; set; } = new DisplayInfo(DisplayOrientation.Portrait);
    }

    public static class Launcher
    {
        /// <summary>
        /// This stub only prints the URI and always answers true; Xamarin.Essentials hands it to
        /// Android and answers false when no app can open it.
        /// </summary>
        public static Task<bool> TryOpenAsync(Uri uri)
        {
            Console.WriteLine($"Launcher: opening {uri}");
            return Task.FromResult(true);
        }
    }

    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted }

    public static class Permissions
    {
        /// <summary>
        /// How the user answers the system's permission prompt.
        /// </summary>
        public static PermissionStatus Answer { get; set; } = PermissionStatus.Granted;

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
        {
            return new TPermission().RequestAsync();
        }

        public abstract class BasePermission
        {
            public abstract Task<PermissionStatus> RequestAsync();
        }

        public class BasePlatformPermission : BasePermission
        {
            public virtual (string androidPermission, bool isRuntime)[] RequiredPermissions { get; } = new (string, bool)[0];

            public override Task<PermissionStatus> RequestAsync()
            {
                Console.WriteLine($"Permission prompt: {string.Join(", ", RequiredPermissions.Where(p => p.isRuntime).Select(p => p.androidPermission))}: {Answer}");
                return Task.FromResult(Answer);
            }
        }
    }

    public class Location
    {
        public Location(double latitude, double longitude, double? altitude = null)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
        public double? Altitude { get; }
    }

    public class FeatureNotEnabledException : InvalidOperationException
    {
        public FeatureNotEnabledException(string message) : base(message) { }
    }

    public static class Geolocation
    {
        static Location fix, lastKnown;

        /// <summary>
        /// The phone's current GPS fix; null while location is off.
        /// </summary>
        public static Location Fix
        {
            get => fix;
            set => lastKnown = (fix = value) ?? lastKnown;
        }

        public static Task<Location> GetLocationAsync()
        {
            if (fix == null)
                throw new FeatureNotEnabledException("Location services are off");
            return Task.FromResult(fix);
        }

        public static Task<Location> GetLastKnownLocationAsync() => Task.FromResult(lastKnown);
    }

    /// <summary>
    /// Kept in a file in the app's data folder, as Android keeps shared preferences.
    /// </summary>
    public static class Preferences
    {
        static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "preferences.txt");

        static Dictionary<string, string> Load() => File.Exists(FilePath)
            ? File.ReadAllLines(FilePath).Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1])
            : new Dictionary<string, string>();

        public static string Get(string key, string defaultValue) => Load().TryGetValue(key, out var value) ? value : defaultValue;

        public static int Get(string key, int defaultValue) => int.TryParse(Get(key, null), out var value) ? value : defaultValue;

        public static void Set(string key, string value)
        {
            var all = Load();
            all[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, all.Select(p => p.Key + "=" + p.Value));
        }

        public static void Set(string key, int value) => Set(key, value.ToString());
    }
}

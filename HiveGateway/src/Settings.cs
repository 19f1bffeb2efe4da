using Xamarin.Essentials;

namespace HiveGateway
{
    /// <summary>
    /// The user's settings, kept across starts in the app's preferences.
    /// </summary>
    internal class Settings
    {
        public static Settings Instance { get; } = new Settings();

        /// <summary>
        /// Host name of the monitoring server, for both its API and the upload connection.
        /// </summary>
        public string Server
        {
            get => Preferences.Get(nameof(Server), "localhost");
            set => Preferences.Set(nameof(Server), value);
        }

        /// <summary>
        /// The least time, in minutes, between two collections from one sensor.
        /// </summary>
        public int MinutesBetweenSync
        {
            get => Preferences.Get(nameof(MinutesBetweenSync), 15);
            set => Preferences.Set(nameof(MinutesBetweenSync), value);
        }
    }
}

/*
 * Finds the phone's position with Xamarin.Essentials. It falls back from a fresh fix to the last
 * known one and swallows every exception, so callers only ever get a location or null.
 */
using Xamarin.Essentials;

namespace HiveGateway.Services
{
    public static class LocationHelper
    {
        /// <summary>
        /// The current position, else the last known one, else null.
        /// </summary>
        public static async Task<Location> GetCurrentOrLastLocationAsync()
        {
            try
            {
                var current = await Geolocation.GetLocationAsync();
                if (current != null)
                {
                    return current;
                }
            }
            catch (Exception)
            {
            }

            // Reached when the fresh fix came back null or its request threw.
            try
            {
                return await Geolocation.GetLastKnownLocationAsync();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

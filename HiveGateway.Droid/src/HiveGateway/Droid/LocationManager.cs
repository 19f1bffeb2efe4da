/*
 * Reports whether device location is turned on, and logs any exception to App Center Crashes while
 * reporting location as off.
 */
using Android.Content;
using Android.Locations;
using Android.OS;
using Android.Provider;
using Xamarin.Forms;
using Microsoft.AppCenter.Crashes;

namespace HiveGateway.Droid
{
    class LocationManager :  ILocationManager
    {
        public bool IsLocationEnabled()
        {
            bool isEnabled;
            try
            {
                // Before Android P the secure location-mode setting is read, with Off as the
                // default when it is absent; from P on, a null location manager counts as
                // disabled.
                isEnabled = Build.VERSION.SdkInt < BuildVersionCodes.P
                    ? Settings.Secure.GetInt(MainActivity.ContentResolverPublic, Settings.Secure.LocationMode, (int)SecurityLocationMode.Off) != (int)SecurityLocationMode.Off
                    : MainActivity.LocationManager?.IsLocationEnabled ?? false;
            }
            catch (System.Exception ex)
            {
                Crashes.TrackError(ex);
                isEnabled = false;
            }
            return isEnabled;
        }
    }
}

/*
 * Lists the Bluetooth scan and connect permissions, each marked as requested at runtime, for the
 * Xamarin.Essentials permission request to ask for.
 */
using System.Collections.Generic;
using Android;
using Xamarin.Essentials;

namespace HiveGateway.Droid
{
    public class BLEPermission : Permissions.BasePlatformPermission
    {
        /// <summary>
        /// Public, static and mutable, so any change here alters every later request.
        /// </summary>
        public static List<(string, bool)> _RequiredPermissions = new List<(string, bool)>
        {
            ("android.permission.BLUETOOTH_SCAN", true),
            ("android.permission.BLUETOOTH_CONNECT", true)
        };
        public override (string androidPermission, bool isRuntime)[] RequiredPermissions
        {
            get { return _RequiredPermissions.ToArray(); }
        }
    }
}

 using System.Threading.Tasks;
using Xamarin.Essentials;

namespace HiveGateway.Droid
{
    public class BluetoothController : IBluetoothController
    {
        public Task EnableOrShowAlertAsync()
        {
            // Does nothing when either the Bluetooth manager or its adapter is null. Completes at
            // once without waiting for Bluetooth to turn on.
            MainActivity.BluetoothManager?.Adapter?.Enable();
            return Task.CompletedTask;
        }

        public async Task<bool> GetPermissionAsync()
        {
            var permission = await Permissions.RequestAsync<BLEPermission>();
            // Any status other than Granted, including Denied or Restricted, yields false.
            if (permission == PermissionStatus.Granted)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}

using System.Net.Http;

namespace HiveGateway
{
    // Platform services, implemented by the platform head and found through the DependencyService.

    public interface IOsCulture
    {
        /// <summary>
        /// The name of the operating system's culture, such as "en-US".
        /// </summary>
        string GetCultureName();
    }

    public interface IBluetoothController
    {
        Task EnableOrShowAlertAsync();

        Task<bool> GetPermissionAsync();
    }

    public interface ILocationManager
    {
        bool IsLocationEnabled();
    }

    public interface IClientHandler
    {
        HttpClientHandler GetClientHandler();
    }
}

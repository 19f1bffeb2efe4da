/*
 * Registered with the Xamarin.Forms dependency service, it hands out a new Android-native HTTP
 * client handler on every call.
 */
using System.Net.Http;
using Xamarin.Android.Net;
using HiveGateway;

[assembly: Xamarin.Forms.Dependency(typeof(HiveMonitoring.Droid.ClientHandler))]
namespace HiveMonitoring.Droid
{
    public class ClientHandler : IClientHandler
    {
        public HttpClientHandler GetClientHandler()
        {
            return new AndroidClientHandler();
        }
    }
}

/*
 * Holds one shared HttpClient aimed at the configured server's /api/ path with a 10-second
 * timeout, and fetches sensor details by address. Both failed lookups and non-success responses
 * return null. Only exceptions are stored in LastException and reported as crashes.
 */
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;
using HiveGateway.Models;

namespace HiveGateway.Services
{
    public class ServerClient
    {
        public static ServerClient Instance { get; } = new ServerClient();

        public Exception LastException { get; private set; }

        private ServerClient()
        {
            var handler = DependencyService.Get<IClientHandler>().GetClientHandler();

            Client = new HttpClient(handler)
            {
                BaseAddress = GetHostServerUri(),
                Timeout = TimeSpan.FromSeconds(10),
            };
        }

        public HttpClient Client { get; }

        public async Task<SensorInfo> GetSensorInfoAsync(string address)
        {
            string json = string.Empty;
            string headers = string.Empty;

            try
            {
                using (var response = await Client.GetAsync(String.Format("sensors/{0}", address)))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        foreach (var item in response.Content.Headers)
                        {
                            // The headers and body are captured before deserializing, so a parse
                            // error report includes them.
                            headers += String.Format("{0}:{1};", item.Key, String.Join(",", item.Value));
                        }

                        json = await response.Content.ReadAsStringAsync();
                        return JsonConvert.DeserializeObject<SensorInfo>(json);
                    }
                }
            }
            catch (Exception ex)
            {
                LastException = ex;
                Crashes.TrackError(ex, new Dictionary<string, string>
                {
                    { "Desc", "Api.GetSensorInfo()" }, { "Address", address }, { "Host", Client.BaseAddress.ToString() }, { "body", json }, { "headers", headers }
                });
                System.Console.WriteLine(string.Format("Error while retrieving name for {0}: {1}", address, ex));
            }
            // Non-success status codes also end up here, without setting LastException.
            return null;
        }

        private Uri GetHostServerUri()
        {
            try
            {
                // The trailing slash keeps "api" in relative requests. A server setting that makes
                // the Uri constructor throw is reported, and the fixed fallback host is used
                // instead.
                return new Uri("https://" + Settings.Instance.Server + "/api/");
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, new Dictionary<string, string> { { "Desc", "Api.GetHostUri()" }, { "Host", Settings.Instance.Server } });
                return new Uri("https://gateway-server.example/api/");
            }
        }
    }
}

/*
 * Talks to the cloud gateway over HTTP for one consultant number. Each public method builds a path
 * under that number and passes it to call, which sends the request, throws on a non-success status
 * and returns the body; the getters then deserialize that body from JSON. No state is shared,
 * since each call builds its own handler and client.
 */
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace Cloud_Gateway_Connection_Service
{
    public class CloudGateway
    {
        public CloudGatewayConnectionSettings getConnectionSettings(string consultantNumber, bool useProxy, string proxyAddress, string proxyPort)
        {
            return JsonConvert.DeserializeObject<CloudGatewayConnectionSettings>(this.call(HttpMethod.Get, consultantNumber + "/settings", null, useProxy, proxyAddress, proxyPort));
        }

        public CloudGatewayStatus getStatus(string consultantNumber, bool useProxy, string proxyAddress, string proxyPort)
        {
            return JsonConvert.DeserializeObject<CloudGatewayStatus>(this.call(HttpMethod.Get, consultantNumber + "/status", null, useProxy, proxyAddress, proxyPort));
        }

        public void sendStatusInformation(string consultantNumber, LocalClientStatus status, bool useProxy, string proxyAddress, string proxyPort)
        {
            this.call(HttpMethod.Post, consultantNumber + "/status", JsonConvert.SerializeObject(status), useProxy, proxyAddress, proxyPort);
        }

        private string call(HttpMethod method, string path, string body, bool useProxy, string proxyAddress, string proxyPort)
        {
            HttpClientHandler handler = new HttpClientHandler();
            handler.UseProxy = useProxy;
            if (useProxy && proxyAddress != null)
            {
                // proxyPort must parse as an int, or int.Parse throws. With useProxy set but no
                // address, the handler keeps its default proxy.
                handler.Proxy = new WebProxy(proxyAddress, int.Parse(proxyPort));
            }
            using (HttpClient http = new HttpClient(handler))
            {
                // The path is appended with no separator, so cloudGatewayUrl must end in one;
                // consultant 4711's status goes to that URL followed by "4711/status".
                HttpRequestMessage request = new HttpRequestMessage(method, ConfigurationManager.AppSettings["cloudGatewayUrl"] + path);
                if (body != null)
                {
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                }
                HttpResponseMessage response = http.SendAsync(request).Result;
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsStringAsync().Result;
            }
        }
    }
}

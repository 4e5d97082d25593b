/*
 * Runs two reachability probes: whether an HTTP echo endpoint on port 58452 of a given host
 * answers with success, and whether a fixed host name resolves in DNS.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace Cloud_Gateway_Connection_Service
{
    public class DATEVconnectControl
    {
        public bool checkIfDATEVconnectIsRunning(string host)
        {
            try
            {
                using (HttpClient http = new HttpClient())
                {
                    // A non-success status gives false here, and a refused connection, unknown
                    // host or other exception gives false in the catch.
                    return http.GetAsync("http://" + host + ":58452/datev/api/echo").Result.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool detectDATEVnetEnvironment()
        {
            try
            {
                // Only a SocketException counts as not found; other exceptions propagate.
                Dns.GetHostEntry("socks.services.datevnet.de");
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}

/*
 * Carries the client state that sendStatusInformation serializes to JSON and posts to the gateway.
 */
namespace Cloud_Gateway_Connection_Service
{
    public class LocalClientStatus
    {
        public string softwareVersion;
        public bool datevDflServiceRunning;
    }
}

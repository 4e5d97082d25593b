/*
 * Holds the connection settings deserialized from the gateway's settings reply, with one public
 * field per JSON property.
 */
namespace Cloud_Gateway_Connection_Service
{
    public class CloudGatewayConnectionSettings
    {
        public string host;
        public uint connectionPort;
        public uint forwardPort;
        public string username;
        public string password;
    }
}

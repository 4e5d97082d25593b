/*
 * Receives the gateway's status reply, of which only an httpCode string is mapped.
 */
namespace Cloud_Gateway_Connection_Service
{
    public class CloudGatewayStatus
    {
        public string httpCode;
    }
}

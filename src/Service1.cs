/*
 * Keeps a reverse SSH tunnel open so a remote host can reach a local listener on port 58452, and
 * reports health to a remote gateway through cloudGateway. OnStart opens the tunnel once and
 * starts a timer. Each tick sends status information, then queries the gateway and, depending on
 * the returned code, rebuilds the tunnel or restarts a local Windows service. All three gateway
 * routines use the same app settings to choose between a configured proxy, the environment
 * reported by detectDATEVnetEnvironment, and a direct connection. The client, port, settings and
 * status fields are shared between ticks and guarded by connectionLock.
 */
using System;
using Renci.SshNet;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using Newtonsoft.Json.Linq;
using Timer = System.Timers.Timer;
using System.Configuration;
using System.Net.Http;
using System.Reflection;
using Newtonsoft.Json;

namespace Cloud_Gateway_Connection_Service
{
    public partial class Service1 : ServiceBase
    {
        /// <summary>
        /// SSH session that carries the tunnel; replaced on every connectTunnel call and
        /// disconnected on stop or before a rebuild.
        /// </summary>
        private SshClient client;
        /// <summary>
        /// Remote forward attached to client; stays null until the first successful connect, hence
        /// the null-conditional calls on it.
        /// </summary>
        private ForwardedPortRemote port;
        /// <summary>
        /// Periodic check timer; its Elapsed handler runs on pool threads, so the work it does
        /// takes connectionLock.
        /// </summary>
        private Timer timer = new Timer();
        /// <summary>
        /// Keeps the first connect in OnStart and the timer ticks from overlapping, and keeps ticks
        /// apart when one outlasts the interval.
        /// </summary>
        private object connectionLock = new object();

        /// <summary>
        /// Host, credentials and ports last fetched from the gateway; connectTunnel reads them
        /// right after fetching.
        /// </summary>
        private CloudGatewayConnectionSettings settings;
        /// <summary>
        /// Result of the latest getStatus call, read by doConnectionCheck to choose a recovery
        /// action.
        /// </summary>
        private CloudGatewayStatus status;

        private Log logger = new Log();
        private DATEVconnectControl datevConnect = new DATEVconnectControl();
        private CloudGateway cloudGateway = new CloudGateway();



        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {

            this.logger.WriteToFile("Service is started");
            this.timer.Elapsed += OnElapsedTime;
            // The setting is taken as milliseconds, the unit of Timer.Interval; for example
            // "60000" gives one check per minute.
            this.timer.Interval = Convert.ToDouble(ReadSetting("vpnCheckInterval"));
            // Enabled before the first connect; a tick that fires meanwhile blocks on the lock
            // until connectTunnel returns.
            this.timer.Enabled = true;
            lock (this.connectionLock)
            {
                // An exception thrown here, such as for a consultant number still set to NONE,
                // leaves OnStart and makes the service start fail.
                this.connectTunnel();
            }
        }

        protected override void OnStop()
        {
            this.logger.WriteToFile("Disconnecting from Server " + DateTime.Now);
            // The timer is disabled first so no new tick rebuilds the tunnel during teardown.
            this.timer.Enabled = false;
            try { 
                // The forward is stopped before the session closes; failures are only logged so
                // the stop still completes.
                this.port?.Stop();
                this.client?.Disconnect();
            } catch (Exception ex)
            {
                this.logger.WriteToFile("Exception on Disconnect " + ex.ToString() + DateTime.Now);
            }
            logger.WriteToFile("Service is stopped at " + DateTime.Now);
        }

        private void OnElapsedTime(object source, ElapsedEventArgs e)
        {
            lock (this.connectionLock)
            {
                // Status is sent before the check, so a tunnel rebuild in doConnectionCheck shows
                // up only in the next tick's report.
                this.sendStatusInformation();
                this.doConnectionCheck();
            }
        }

        private void sendStatusInformation()
        {
            this.logger.WriteToFile("Sending Status to Pelvelio.io...");
            LocalClientStatus localClientStatus = new LocalClientStatus();


            localClientStatus.softwareVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            // Counts as running only in the Running state; StartPending or Paused count as not
            // running.
            ServiceController serv = new ServiceController("Datev.Framework.RemoteServiceModel.EnablerService");
            localClientStatus.datevDflServiceRunning = serv.Status == ServiceControllerStatus.Running;
            serv.Dispose();

            ServiceController serv2 = new ServiceController("Datev.Connect.Server");
            localClientStatus.datevDflServiceRunning = serv2.Status == ServiceControllerStatus.Running;
            serv2.Dispose();


            // Routing rule for every gateway call: a configured proxy wins; otherwise a detected
            // environment selects the proxied mode with null address and port; otherwise a direct
            // call. ignoreProxy "1" turns off both proxied modes.
            bool useDATEVnet = this.datevConnect.detectDATEVnetEnvironment();

            string proxyAddress = ReadSetting("proxyAddress");
            string proxyPort = ReadSetting("proxyPort");
            string ignoreProxy = ReadSetting("ignoreProxy");
            string consultantNumber = ReadSetting("consultantNumber");

            bool useProxy = false;
            // Example: address and port both set with ignoreProxy "0" gives useProxy true; an
            // empty port or ignoreProxy "1" gives false. Missing keys read as "" through
            // ReadSetting.
            if (string.Compare(proxyAddress, "") != 0 && string.Compare(proxyPort, "") != 0 && string.Compare(ignoreProxy, "1") != 0)
            {
                useProxy = true;
            }
            try
            {
                if (useProxy)
                {
                    this.cloudGateway.sendStatusInformation(consultantNumber, localClientStatus, true, proxyAddress, proxyPort);
                }
                else
                {
                    if (useDATEVnet && string.Compare(ignoreProxy, "1") != 0)
                    {
                        this.cloudGateway.sendStatusInformation(consultantNumber, localClientStatus,true, null, null);
                    }
                    else
                    {
                        this.cloudGateway.sendStatusInformation(consultantNumber, localClientStatus,false, null, null);
                    }


                }
            }
            catch (Exception ex)
            {
                // The failure is logged and swallowed so doConnectionCheck still runs on this
                // tick.
                this.logger.WriteToFile(ex.ToString());
                this.logger.WriteToFile("Sending Status to Pelvelio.io failed");
            }
        }

        private void doConnectionCheck()
        {
            this.logger.WriteToFile("Connection Check to Pelvelio.io Integration Test Platform");
            // Re-reads the routing settings on every tick and applies the same rule as
            // sendStatusInformation.
            bool useDATEVnet = this.datevConnect.detectDATEVnetEnvironment();

            string proxyAddress = ReadSetting("proxyAddress");
            string proxyPort = ReadSetting("proxyPort");
            string ignoreProxy = ReadSetting("ignoreProxy");

            string consultantNumber = ReadSetting("consultantNumber");

            bool useProxy = false;
            if (string.Compare(proxyAddress, "") != 0 && string.Compare(proxyPort, "") != 0 && string.Compare(ignoreProxy, "1") != 0)
            {
                useProxy = true;
            }

            try
            {
                if (useProxy)
                {
                    this.status= this.cloudGateway.getStatus(consultantNumber,true, proxyAddress, proxyPort);
                }
                else
                {
                    if (useDATEVnet && string.Compare(ignoreProxy, "1") != 0)
                    {
                        this.status = this.cloudGateway.getStatus(consultantNumber, true, null, null);
                    }
                    else
                    {
                        this.status = this.cloudGateway.getStatus(consultantNumber,  false, null, null);
                    }


                }
            }
            catch (Exception ex)
            {
                this.logger.WriteToFile(ex.ToString());
                this.logger.WriteToFile("Retrieving Connection Status from Pelvelio.io failed, try to restart Tunnel");
                // Any failure to get status is treated as a broken tunnel. The forward and session
                // are torn down and rebuilt, and the method returns without reading status, which
                // still holds the previous result.
                this.port?.Stop();
                this.client?.Disconnect();
                this.connectTunnel();
                return;
            }

            // httpCode is compared as a string: "0" triggers a full tunnel rebuild, "502" restarts
            // the local server service, and any other value needs no action.
            if (status.httpCode.Equals("0"))
            {
                this.logger.WriteToFile("Restarting Tunnel...");
                this.port?.Stop();
                this.client?.Disconnect();
                this.connectTunnel();
            }
            else if (status.httpCode.Equals("502"))
            {
                this.logger.WriteToFile("Tunnel still open, but DATEVconnect is not answering. Trying to restart");
                ServiceController serv2 = new ServiceController("Datev.Connect.Server");
                // Running means stop, wait until Stopped, then start; Stopped means just start;
                // any pending state is left alone.
                if (serv2.Status == ServiceControllerStatus.Running)
                {
                    serv2.Stop();
                    // Waits with no timeout while connectionLock is held, so later ticks queue
                    // behind it.
                    serv2.WaitForStatus(ServiceControllerStatus.Stopped);
                    serv2.Start();
                }
                else if (serv2.Status == ServiceControllerStatus.Stopped)
                {
                    serv2.Start();
                }
                serv2.Dispose();
            }
        }

        private void connectTunnel()
        {
            this.logger.WriteToFile("Check if DATEVconnect is running");
            // The echo check against the local address is only logged; the tunnel is built whether
            // or not it answers.
            if (this.datevConnect.checkIfDATEVconnectIsRunning("127.0.0.1"))
            {
                this.logger.WriteToFile("DATEVconnect is Running and answers to echo call");
            }
            else
            {
                this.logger.WriteToFile("DATEVconnect is not Running");
            }

            this.logger.WriteToFile("Get Connection Settings from Pelvelio.io");

            string consultantNumber = ReadSetting("consultantNumber");
            string userAccount = ReadSetting("userAccount");
            string userPw = ReadSetting("userPw");


            // NONE marks an unconfigured number; the throw reaches OnStart or the tick's caller,
            // and nothing is connected.
            if (consultantNumber.Equals("NONE"))
            {
                this.logger.WriteToFile("Consultant Number not configured, configure first");
                throw new Exception("Consultant Number not configured, configure first");
            }


            bool useDATEVnet = this.datevConnect.detectDATEVnetEnvironment();

            if (useDATEVnet)
            {
                this.logger.WriteToFile("DATEVnet Environment detected");
            }
            else
            {
                this.logger.WriteToFile("No DATEVnet Environment detected");
            }

            string proxyAddress = ReadSetting("proxyAddress");
            string proxyPort = ReadSetting("proxyPort");
            string ignoreProxy = ReadSetting("ignoreProxy");

            bool useProxy = false;
            if (string.Compare(proxyAddress, "") != 0 && string.Compare(proxyPort, "") != 0 && string.Compare(ignoreProxy, "1") != 0)
            {
                useProxy = true;
            }

            PasswordConnectionInfo PCI;

            try
            {
                if (useProxy)
                {
                    this.settings = this.cloudGateway.getConnectionSettings(consultantNumber,true, proxyAddress, proxyPort);
                }
                else
                {
                    if (useDATEVnet && string.Compare(ignoreProxy,"1") != 0)
                    {
                        this.settings = this.cloudGateway.getConnectionSettings(consultantNumber, true, null,null);
                    }
                    else
                    {
                        this.settings = this.cloudGateway.getConnectionSettings(consultantNumber,false, null, null);
                    }


                }
                // Kept inside the try, so a null settings object also lands in the catch.
                this.logger.WriteToFile("Connecting to Host " + this.settings.host + " on Port " + this.settings.connectionPort + ", forwarding Remote Port " + this.settings.forwardPort + " to local port 58452");
            }
            catch(Exception ex)
            {
                this.logger.WriteToFile(ex.ToString());
                this.logger.WriteToFile("Retrieving Connection Settings from Pelvelio.io failed");
                // Without settings there is nothing to connect to, so the method returns with
                // client and port unchanged.
                return;
            }
            // SSH routing differs from the gateway calls: the detected environment is checked
            // first, so when it and a configured proxy are both present, SSH goes through the
            // environment's fixed SOCKS5 proxy while gateway calls use the configured one. Both
            // proxied branches dial port 22; only the direct branch uses settings.connectionPort.
            if (useDATEVnet && string.Compare(ignoreProxy, "1") != 0)
            {
                this.logger.WriteToFile("Detected DATEVnet Environment, tunneling through Socks Proxy from DATEVnet");
                PCI = new PasswordConnectionInfo(this.settings.host, 22, this.settings.username, this.settings.password,
                    ProxyTypes.Socks5, "socks.services.datevnet.de", 1080);
            }
            else if (useProxy)
            {
                this.logger.WriteToFile("Detected Proxy, tunneling through Socks Proxy");

                // proxyPort must be a decimal integer string here, for example "1080".
                PCI = new PasswordConnectionInfo(this.settings.host, 22, this.settings.username, this.settings.password,
                    ProxyTypes.Socks5, proxyAddress, Convert.ToInt32(proxyPort));
            }
            else
            {
              
                // connectionPort is cast to int, the type this constructor takes.
                PCI = new PasswordConnectionInfo(this.settings.host,(int) this.settings.connectionPort, this.settings.username, this.settings.password);
            }

            this.logger.WriteToFile("Connecting to SSH Server, Host: " + PCI.Host + ", Port: " + PCI.Port);
            if (useDATEVnet | useProxy)
            {
                this.logger.WriteToFile("Proxy Detail, Host: " + PCI.ProxyHost + ", Port: " + PCI.ProxyPort + ", Type: " + PCI.ProxyType);
            }
            // The previous session is disposed before it is replaced, so each rebuild leaves one
            // live client.
            this.client?.Dispose();
            this.client = new SshClient(PCI);

            try
            {
                // Connect failures throw and are caught below; the IsConnected check covers a
                // connect that returns without a session.
                this.client.Connect();
                if (!this.client.IsConnected)
                {
                    this.logger.WriteToFile("NOT Connected");
                    return;
                }
                else
                {
                    this.logger.WriteToFile("Connected");

                }

                // Asks the server to listen on settings.forwardPort and relay each incoming
                // connection to local port 58452. The order matters: the forward is added to the
                // connected client before Start sends the request.
                this.port = new ForwardedPortRemote(this.settings.forwardPort, "127.0.0.1", 58452);
                this.logger.WriteToFile("Adding Port Forwarding");
                this.client.AddForwardedPort(this.port);
                this.logger.WriteToFile("Starting Port");
                this.port.Start();

            } catch (Exception ex)
            {
                // Errors are only logged; the next tick's status check decides whether to rebuild.
                this.logger.WriteToFile("Exception on Connect " + ex.ToString() + DateTime.Now);
            }
        }

        /// <summary>
        /// A missing key gives "", so callers can compare against ""; a configuration error gives
        /// null after a console message.
        /// </summary>
        private static string ReadSetting(string key)
        {
            try
            {
                return ConfigurationManager.AppSettings[key] ?? "";
            }
            catch (ConfigurationErrorsException)
            {
                Console.WriteLine("Error reading app settings");
                return null;
            }
        }

    }
}

/*
 * Integration tests that drive the service through reflection and check the forwarded port 58453,
 * the service log and the gateway's request log. xUnit builds a fresh instance per test, so the
 * constructor empties the log first. Tests that start the service stop it in finally, so the port
 * is free for the next test.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using Xunit;

namespace Cloud_Gateway_Connection_Service
{
    // Needs the stand-ins of stubs/start; its gateway serves consultant number 4711 with forward port 58453.
    public class ServiceTests
    {
        /// <summary>
        /// This is the same file Log.WriteToFile appends to, so the assertions read what the
        /// service logged.
        /// </summary>
        private static readonly string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "ServiceLog.txt");

        public ServiceTests()
        {
            File.Delete(log);
        }

        [Fact]
        public void StartForwardsTheGatewayPortToDATEVconnect()
        {
            Service1 service = started();
            try
            {
                Assert.Equal("/x", tunnel());
            }
            finally
            {
                call(service, "OnStop");
            }
        }

        [Fact]
        public void StopClosesTheTunnel()
        {
            call(started(), "OnStop");
            Assert.Null(tunnel());
        }

        [Fact]
        public void ConnectionCheckReopensADroppedTunnel()
        {
            Service1 service = started();
            call(service, "OnStop");
            call(service, "doConnectionCheck");
            try
            {
                string text = File.ReadAllText(log);
                // LastIndexOf picks the newest check's text. If no check was logged it returns -1
                // and Substring throws, failing the test.
                Assert.StartsWith("Connection Check to Pelvelio.io Integration Test Platform" + Environment.NewLine + "Restarting Tunnel...", text.Substring(text.LastIndexOf("Connection Check")));
                Assert.Equal("/x", tunnel());
            }
            finally
            {
                call(service, "OnStop");
            }
        }

        [Fact]
        public void StatusReportArrivesAtTheGateway()
        {
            // A fresh Guid makes the version unique, so finding it in the gateway's request log
            // proves that this very post arrived.
            LocalClientStatus status = new LocalClientStatus { softwareVersion = Guid.NewGuid().ToString() };
            new CloudGateway().sendStatusInformation("4711", status, false, null, null);
            Assert.Contains(status.softwareVersion, File.ReadAllText("/tmp/cgcs-stubs/stub.log"));
        }

        [Fact]
        public void StartFailsWithoutConsultantNumber()
        {
            Exception e = Assert.ThrowsAny<Exception>(() => startWith("NONE"));
            // Reflection wraps the thrown exception in a TargetInvocationException, so the message
            // is checked on its inner exception.
            Assert.Equal("Consultant Number not configured, configure first", e.InnerException.Message);
        }

        [Fact]
        public void UnknownConsultantNumberOpensNoTunnel()
        {
            startWith("4712");
            // The child domain shares the base directory, so its log lines land in the same file
            // this test reads.
            Assert.EndsWith("Retrieving Connection Settings from Pelvelio.io failed" + Environment.NewLine, File.ReadAllText(log));
            Assert.Null(tunnel());
        }

        [Fact]
        public void GatewayCallsGoThroughTheGivenProxyAndThrowOnFailure()
        {
            CloudGateway gateway = new CloudGateway();
            Assert.Equal(58453u, gateway.getConnectionSettings("4711", true, "127.0.0.1", "1080").forwardPort);
            // The call through port 1 on the same host must throw. Unknown consultant 4712 draws a
            // non-success status, which EnsureSuccessStatusCode turns into an exception.
            Assert.ThrowsAny<Exception>(() => gateway.getConnectionSettings("4711", true, "127.0.0.1", "1"));
            Assert.ThrowsAny<Exception>(() => gateway.getConnectionSettings("4712", false, null, null));
        }

        [Fact]
        public void EchoCheckSeesWhetherDATEVconnectAnswers()
        {
            DATEVconnectControl control = new DATEVconnectControl();
            Assert.True(control.checkIfDATEVconnectIsRunning("127.0.0.1"));
            Assert.False(control.checkIfDATEVconnectIsRunning("127.0.0.2"));
        }

        private static void call(Service1 service, string method, params object[] args)
        {
            // OnStart, OnStop and doConnectionCheck are non-public instance methods, hence the
            // binding flags. A name that does not match yields null and a NullReferenceException.
            typeof(Service1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
        }

        private static Service1 started()
        {
            Service1 service = new Service1();
            // The empty string[] is wrapped in an object[] so that it reaches OnStart as its
            // single argument, instead of being taken as the params array itself.
            call(service, "OnStart", new object[] { new string[0] });
            return service;
        }

        // Starts the service in an AppDomain of its own, whose config differs in the consultant number.
        private static void startWith(string consultantNumber)
        {
            string config = Path.GetTempFileName();
            // Every "4711" in the config text is replaced, not only the consultant number setting.
            File.WriteAllText(config, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile).Replace("4711", consultantNumber));
            AppDomainSetup setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
            AppDomain domain = AppDomain.CreateDomain(consultantNumber, null, setup);
            try
            {
                domain.DoCallBack(() => started());
            }
            finally
            {
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }

        private static string tunnel()
        {
            try
            {
                using (HttpClient http = new HttpClient())
                {
                    return http.GetStringAsync("http://127.0.0.1:58453/x").Result;
                }
            }
            catch (AggregateException)
            {
                // Both a refused connection and a non-success status surface as an
                // AggregateException from Result, so null means the port gave no usable answer.
                return null;
            }
        }
    }
}

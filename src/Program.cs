/*
 * Hosts Service1 as a Windows service; Main passes it to ServiceBase.Run, which blocks and
 * dispatches start and stop requests until shutdown.
 */
using System.ServiceProcess;

namespace Cloud_Gateway_Connection_Service
{
    static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}

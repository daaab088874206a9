using System.ServiceProcess;

namespace SyncOCI
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new SyncOCIService()
            };
            // Blocks until the service stops, and only works when the service control manager
            // starts the process.
            ServiceBase.Run(ServicesToRun);
        }
    }
}

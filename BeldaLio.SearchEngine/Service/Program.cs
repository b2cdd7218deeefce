using System.ServiceProcess;

namespace BeldaLio.SearchEngine.Service
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Blocks while the Service Control Manager runs the one SearchEngine service.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new SearchEngine() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}

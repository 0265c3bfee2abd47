using System.ServiceProcess;



namespace RENBEVIAService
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
				new Service() 
			};
            // Blocks until the service stops; it must be started by the Service Control Manager.
            ServiceBase.Run(ServicesToRun);
        }
	}
}

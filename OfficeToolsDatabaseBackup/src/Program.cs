using Office_Tools_Database_Backup;
using Office_Tools_Database_Backup.Data;
using System.ServiceProcess;

namespace Office_Tools_Database_Backup
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Running it as a service.
            ServiceBase[] ServicesToRun;
            // ServiceBase.Run blocks until the service stops. The executable must be started by
            // the Service Control Manager to do any work.
            ServicesToRun = new ServiceBase[] { new otBackupService() };
            ServiceBase.Run(ServicesToRun);
        }
       
    }
    
}

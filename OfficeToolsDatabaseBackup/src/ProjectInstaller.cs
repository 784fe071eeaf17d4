/*
 * Installer found by install tools; the designer setup registers the service under LocalSystem
 * with automatic start.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Office_Tools_Database_Backup
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();

        }
    }
}

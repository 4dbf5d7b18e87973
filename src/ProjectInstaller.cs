/*
 * Registers the service with Windows at install time, running it under the LocalSystem account and
 * setting its name, description and automatic start.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace SSLClientService
{
    /// <summary>
    /// RunInstaller(true) lets installation tools find and run this installer when the assembly is
    /// installed.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller SSLClientServiceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller SSLClientServiceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) 
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SSLClientServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.SSLClientServiceInstaller = new System.ServiceProcess.ServiceInstaller();

            //create the installers

            // 
            // SSLClientServiceProcessInstaller
            // 
            this.SSLClientServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.SSLClientServiceProcessInstaller.Password = null;
            this.SSLClientServiceProcessInstaller.Username = null;
            // 
            // SSLClientServiceInstaller
            // 
            this.SSLClientServiceInstaller.Description = "Galileo SSL Client Service";
            this.SSLClientServiceInstaller.DisplayName = "Galileo SSL Tunnel";
            this.SSLClientServiceInstaller.ServiceName = "Galileo SSL Tunnel";
            this.SSLClientServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.SSLClientServiceProcessInstaller,
            this.SSLClientServiceInstaller});
        }

    }
}

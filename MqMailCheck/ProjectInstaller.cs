/*
 * Registers the service for installation under the LocalSystem account with automatic start. It
 * uses the service and display names defined on MqMailCheck.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace MqMailCheck
{
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private ServiceProcessInstaller serviceProcessInstaller;
        private ServiceInstaller serviceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }


        private void InitializeComponent()
        {
            this.serviceProcessInstaller = new ServiceProcessInstaller();
            this.serviceInstaller = new ServiceInstaller();

            //// serviceProcessInstaller
            ////
            this.serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;

            //// serviceInstaller
            ////
            this.serviceInstaller.StartType = ServiceStartMode.Automatic;
            this.serviceInstaller.DisplayName = MqMailCheck.MqMailCheckDisplayName;
            this.serviceInstaller.ServiceName = MqMailCheck.MqMailCheckServiceName;

            //// ProjectInstaller
            ////
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller,
            this.serviceInstaller});
        }

    }
}

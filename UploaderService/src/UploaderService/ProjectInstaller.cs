/*
 * Registers the upload service with Windows at install time so it runs as LocalSystem and starts
 * automatically. It also makes a reinstall replace any copy that is already running. Child
 * installers run in the order they were added, so the process installer goes first: its
 * AfterInstall stops and uninstalls any existing service with this name. The service installer
 * then registers the service again, and its AfterInstall starts it.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using PelviNix.UploaderCore;

namespace UploaderService
{
    /// <summary>
    /// RunInstaller(true) lets installation tools such as InstallUtil find and run this class.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            PelviNixEventLog.Log("Initializing Project Installer");
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            PelviNixEventLog.Log("Running InitializeComponent in ProjectInstaller");

            serviceProcessInstaller1 = new ServiceProcessInstaller();
            serviceInstaller1 = new ServiceInstaller();

            // Service will run under the System account
            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;

            // Service will have Start Type of Automatic
            serviceInstaller1.DisplayName = Constants.SERVICE_NAME;
            serviceInstaller1.ServiceName = Constants.SERVICE_NAME;
            serviceInstaller1.StartType = ServiceStartMode.Automatic;
            serviceInstaller1.AfterInstall += ServiceInstaller1_AfterInstall;
            serviceProcessInstaller1.AfterInstall += ServiceProcessInstaller1_AfterInstall;

            Installers.AddRange(new Installer[] {
                this.serviceProcessInstaller1,
                this.serviceInstaller1
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;

        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        /// <summary>
        /// Starts the new service whenever it is not Running, including when it is Stopped or in
        /// some other state; Start returns without waiting for the Running state.
        /// </summary>
        private void ServiceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
            PelviNixEventLog.Log("Running service after install");

            using (var service = new ServiceController(serviceInstaller1.ServiceName))
            {
                if (service.Status != ServiceControllerStatus.Running)
                {
                    PelviNixEventLog.Log("Service not running, starting");
                    service.Start();
                }
            }
            PelviNixEventLog.Log("AfterInstall step has started service");
        }

        private void ServiceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
            PelviNixEventLog.Log("Running service process after install");

            PelviNixEventLog.Log("Scanning for already running service");
            try
            {
                using (ServiceController serviceController = new ServiceController(serviceInstaller1.ServiceName))
                {
                    if (serviceController.Status == ServiceControllerStatus.Running)
                    {
                        PelviNixEventLog.Log("Found already running service, stopping");
                        serviceController.Stop();
                        // This waits with no timeout, so a service that never reaches Stopped holds
                        // the install at this point.
                        serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
                        PelviNixEventLog.Log("Service stopped");
                    }
                }

                PelviNixEventLog.Log("Attempting to uninstall service before reinstalling");
                // Removes the existing registration so the service installer, which runs next, can
                // register the same name again.
                serviceInstaller1.Uninstall(null);
                PelviNixEventLog.Log("Uninstalled service before reinstalling");
            }
            catch (Exception exception)
            {
                // Failures are only logged, so a first install continues even when the status
                // query throws because no service with this name exists yet.
                PelviNixEventLog.Warn($"Error detecting service: {exception.Message}");
            }
        }
    }
}

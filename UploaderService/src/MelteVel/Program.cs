/*
 * Builds the dependency container with the upload service added to its registrations. It then
 * resolves the service, together with its retriever and uploader, and hands it to the Windows
 * service runtime.
 */
using System;
using System.ServiceProcess;
using Autofac;
using PelviNix.UploaderCore;
using UploaderCore;

namespace MelteVel
{
    static class Program
    {
        static void Main()
        {
            ApplicationConfiguration applicationConfiguration = new ApplicationConfiguration();
            IContainer configurationContainer = applicationConfiguration.GetConfigurationContainer(builder =>
            {
                builder.RegisterType<PelviNixUploadService>();
            });

            ServiceBase[] ServicesToRun = new ServiceBase[]
            {
                configurationContainer.Resolve<PelviNixUploadService>()
            };
            // ServiceBase.Run blocks while the service runs; failures are logged and then rethrown
            // so the process still fails.
            try
            {
                ServiceBase.Run(ServicesToRun);

            }
            catch (Exception exception)
            {
                PelviNixEventLog.Error("Error initializing service", exception);
                throw;
            }
        }
    }
}

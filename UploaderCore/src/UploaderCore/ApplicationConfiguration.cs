/*
 * Builds one Autofac container for the process, registering the REST handler, the uploader, a
 * property retriever and any types the caller adds.
 */
using Autofac;
using PelviNix.UploaderCore;

namespace UploaderCore
{
    public class ApplicationConfiguration
    {
        public delegate void RegisterAdditionalTypes(ContainerBuilder builder);

        private static IContainer container;

        public IContainer GetConfigurationContainer(RegisterAdditionalTypes registerAdditionalTypes)
        {
            // The container is static and built only on the first call, so a callback passed later
            // is ignored. The caller's registrations run last, so they override earlier ones.
            if (container == null)
            {
                var builder = new ContainerBuilder();
                RegisterCommonTypes(builder);
                RegisterTypes(builder);
                registerAdditionalTypes?.Invoke(builder);

                container = builder.Build();
            }
            return container;
        }

        public IContainer GetConfigurationContainer()
        {
            return GetConfigurationContainer(null);
        }

        private void RegisterCommonTypes(ContainerBuilder builder)
        {
            builder.RegisterType<RestHandler>();
            builder.RegisterType<PresignedUrlUploader>();
        }

        /// <summary>
        /// Subclasses can override this to replace the registry-backed retriever.
        /// </summary>
        public virtual void RegisterTypes(ContainerBuilder builder)
        {
            builder.RegisterType<RegistryPropertyRetriever>().As<IPropertyRetriever>();
        }
    }
}

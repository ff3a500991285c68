using Amazon.S3;
using Autofac;
using Peldera.Collectors.Storage.Abstractions;
using Peldera.Collectors.Storage.Core;
using Peldera.Infra;

namespace Peldera.Collectors.Storage
{
    /// <summary>
    /// Registers the S3 client factory, storage and cache services, with their settings read from
    /// the environment; the caller registers the IExtendedLogger they use.
    /// </summary>
    public class S3StorageRegistrar : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterInstance(ConfigurationProvider.LoadFromEnvironmentVariables<ILocalStorageServiceConfiguration>())
                .As<ILocalStorageServiceConfiguration>().SingleInstance();
            builder.RegisterInstance(ConfigurationProvider.LoadFromEnvironmentVariables<IS3CacheConfiguration>())
                .As<IS3CacheConfiguration>().SingleInstance();

            builder.RegisterType<LocalProfileProvider>().AsSelf().SingleInstance();
            builder.RegisterType<ClientFactory>().As<IClientFactory<IAmazonS3>>().SingleInstance();
            builder.RegisterType<S3StorageService>().As<IS3StorageService>().SingleInstance();
            builder.RegisterType<S3CacheService>().As<IS3CacheService>().SingleInstance();
        }
    }
}

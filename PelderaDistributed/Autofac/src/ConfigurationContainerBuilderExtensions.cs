using Autofac;
using Peldera.Infra;

namespace Peldera.Distributed.Autofac
{
    public static class ConfigurationContainerBuilderExtensions
    {
        /// <summary>
        /// Loads T from the environment now, registers it as a singleton and returns it.
        /// </summary>
        public static T RegisterConfiguration<T>(this ContainerBuilder builder) where T : class
        {
            var configuration = ConfigurationProvider.LoadFromEnvironmentVariables<T>();
            builder.RegisterInstance(configuration).As<T>().SingleInstance();
            return configuration;
        }
    }
}

/*
 * Wires the Gradle resolver's implementations into an Autofac container with its default lifetime,
 * which creates a new instance for each dependency. Each service is exposed through its interface,
 * except the preprocessor, which is registered under a key.
 */
using Autofac;
using Peldera.SourceResolver.Gradle.Fallback;
using Peldera.SourceResolver.Gradle.PreProcessors;
using Peldera.SourceResolver.Gradle.Services;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Gradle
{
    /// <summary>
    /// Registers GradleDependencyResolver as IDependencyResolver with its services. The caller's
    /// container supplies IFileSystem, IMediator, IExtendedLogger, IExecutionTimeCollector and the
    /// scan-arguments, feature-flags and cancellation-token providers.
    /// </summary>
    public class GradleResolverModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<GradleDependencyResolver>().As<IDependencyResolver>();
            builder.RegisterType<GradleService>().As<IGradleService>();
            builder.RegisterType<GradleFallbackService>().As<IGradleFallbackService>();
            // Registered only under the key DeprecatedMethodsPreProcessor, so consumers must
            // resolve IPreProcessor by that key, and renaming the class changes the key.
            builder.RegisterType<DeprecatedMethodsPreProcessor>().Keyed<IPreProcessor>(nameof(DeprecatedMethodsPreProcessor));
            builder.RegisterType<DependencyResolutionService>().As<IDependencyResolutionService>();
            builder.RegisterType<DependencyNodeManager>().As<IDependencyNodeManager>();
        }
    }
}

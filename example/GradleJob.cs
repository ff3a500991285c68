/*
 * Resolves a Gradle build's dependency tree from the command line and prints it. The arguments
 * become GradleResolveOptions, and a MediatR mediator is built from the request handlers in the
 * assembly holding NativeMavenApiRequestHandler. The mediator, a logger and the file, metrics,
 * scan-argument, feature-flag and cancellation providers go into an Autofac container beside
 * GradleResolverModule. The container then supplies IDependencyResolver, and its results are
 * printed one per manifest, each followed by its direct dependencies and, through Print, their
 * descendants.
 */
using System.IO.Abstractions;
using Autofac;
using MavenResolver;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.SourceResolver.Gradle;
using Peldera.SourceResolver.Gradle.Models;
using Peldera.SourceResolver.Infrastructure.CrossCuttingLogger;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.Example;

/// <summary>
/// gradle &lt;project folder&gt; &lt;build file&gt; [&lt;module&gt;=&lt;module build file&gt; ...]: the dependency
/// tree of a Gradle build and of each module, through GradleDependencyResolver.
/// </summary>
public static class GradleJob
{
    public static async Task RunAsync(string[] args)
    {
        // args[1] is the main build file, and each later argument is a name=file pair split at the
        // first '=' only: "app=app/build.gradle" gives Name "app" and ManifestFile
        // "app/build.gradle". An argument without '=' leaves a single part, so m[1] throws
        // IndexOutOfRangeException.
        var options = new GradleResolveOptions
        {
            MainGradle = args[1],
            Modules = args[2..].Select(arg => arg.Split('=', 2)).Select(m => new GradleModule { Name = m[0], ManifestFile = m[1] }).ToList()
        };

        // The mediator comes from a separate Microsoft DI provider and is handed to Autofac below
        // as a ready instance, so components resolved from the container that take IMediator get
        // this one.
        var mediator = new ServiceCollection().AddMediatR(c => c.RegisterServicesFromAssemblyContaining<NativeMavenApiRequestHandler>())
            .BuildServiceProvider().GetRequiredService<IMediator>();
        var builder = new ContainerBuilder();
        builder.RegisterModule<GradleResolverModule>();
        builder.RegisterInstance(new ExtendedLoggerFactory(ConfigurationProvider.LoadFromEnvironmentVariables<ICustomLoggerConfiguration>(), []).CreateLogger());
        builder.RegisterInstance(mediator);
        builder.RegisterType<FileSystem>().As<IFileSystem>();
        builder.RegisterType<ExecutionTimeCollector>().As<IExecutionTimeCollector>();
        builder.RegisterType<ScanArgumentsProvider>().As<IScanArgumentsProvider>();
        builder.RegisterType<FeatureFlagsProvider>().As<IFeatureFlagsProvider>();
        builder.RegisterType<CancellationTokenProvider>().As<ICancellationTokenProvider>();
        // await using disposes the container, and the instances it built, when RunAsync ends.
        await using var container = builder.Build();

        var resolver = container.Resolve<IDependencyResolver>();
        foreach (var result in await resolver.ResolveDependencies(Path.GetFullPath(args[0]), options.MainGradle, options))
        {
            Console.WriteLine($"{result.PackageManagerFile}: {result.DependencyResolverStatus} {result.Message}");
            // Only direct nodes start a tree and the rest are reached as children, so a node below
            // several parents is printed under each of them.
            foreach (var node in result.Dependencies.Values.Where(node => node.Dependency.IsDirect))
                Print(result, node.Dependency.ToString(), node.Children, "  ");
        }
    }

    /// <summary>
    /// Walks the tree depth first: children are Guid keys into result.Dependencies, and each level
    /// adds two spaces, so a root prints with two spaces and a grandchild with six.
    /// </summary>
    private static void Print(DependencyResolutionResult result, string dependency, List<Guid> children, string indent)
    {
        Console.WriteLine(indent + dependency);
        foreach (var child in children.Select(id => result.Dependencies[id]))
            Print(result, child.Dependency.ToString(), child.Children, indent + "  ");
    }
}

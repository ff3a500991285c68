/*
 * Writes a two-project Gradle build, a root plus an included 'lib', into a temporary folder, and
 * runs the real Gradle dependency resolver on it. Each test gets a fresh folder holding a
 * file-based Maven repository of POMs. Resolve builds the resolver from GradleResolverModule with
 * real logging, MediatR, file-system and provider services. It then sets the partial-results scan
 * argument and the Maven-template feature flag before resolving the root and its 'lib' module. The
 * tests check statuses, dependency trees and that every build file is restored to what was
 * written. Tree is the helper imported from TextTreeDependencyResolverTests.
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
using Peldera.SourceResolver.Gradle.PreProcessors;
using Peldera.SourceResolver.Infrastructure.CrossCuttingLogger;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using static Peldera.Tests.SourceResolver.TextTreeDependencyResolverTests;

namespace Peldera.Tests.Gradle;

/// <summary>
/// Runs the real `gradle` on tiny builds in a temporary folder, against a local file Maven
/// repository of POMs only (t:a:1.0 -> t:b:1.0, t:b:2.0).
/// </summary>
public class GradleDependencyResolverTests : IDisposable
{
    /// <summary>
    /// Prepended to the root build so every project resolves from the repo folder. rootProject.file
    /// keeps that path relative to the root, even inside lib.
    /// </summary>
    private const string Repositories = "allprojects { repositories { maven { url rootProject.file('repo') } } }\n";
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder, which Dispose
    /// deletes with all its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("gradle-test").FullName;

    public GradleDependencyResolverTests()
    {
        Pom("a", "1.0", "<dependencies><dependency><groupId>t</groupId><artifactId>b</artifactId><version>1.0</version></dependency></dependencies>");
        Pom("b", "1.0");
        Pom("b", "2.0");
        Write("settings.gradle", "include 'lib'");
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Writes the POM at the Maven repository layout path
    /// group/artifact/version/artifact-version.pom under repo, with group t.
    /// </summary>
    private void Pom(string artifact, string version, string dependencies = "") =>
        Write($"repo/t/{artifact}/{version}/{artifact}-{version}.pom",
            $"<project><modelVersion>4.0.0</modelVersion><groupId>t</groupId><artifactId>{artifact}</artifactId><version>{version}</version>{dependencies}</project>");

    /// <summary>
    /// Returns the text written, so tests can later compare the file on disk against exactly this
    /// content.
    /// </summary>
    private string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_dir, path))!);
        File.WriteAllText(Path.Combine(_dir, path), text);
        return text;
    }

    private string Read(string path) => File.ReadAllText(Path.Combine(_dir, path));

    private async Task<DependencyResolutionResult[]> Resolve(bool partialResults, bool mavenTemplate, Dictionary<string, string>? environment = null)
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule<GradleResolverModule>();
        builder.RegisterInstance(new ExtendedLoggerFactory(ConfigurationProvider.LoadFromEnvironmentVariables<ICustomLoggerConfiguration>(), []).CreateLogger());
        // The IMediator comes from a separate Microsoft DI provider whose handlers are registered
        // from the assembly containing NativeMavenApiRequestHandler.
        builder.RegisterInstance(new ServiceCollection().AddMediatR(c => c.RegisterServicesFromAssemblyContaining<NativeMavenApiRequestHandler>())
            .BuildServiceProvider().GetRequiredService<IMediator>());
        builder.RegisterType<FileSystem>().As<IFileSystem>();
        builder.RegisterType<ExecutionTimeCollector>().As<IExecutionTimeCollector>();
        // SingleInstance makes the providers resolved below the same objects the resolver
        // receives, which is what lets the switches set on them take effect.
        builder.RegisterType<ScanArgumentsProvider>().As<IScanArgumentsProvider>().SingleInstance();
        builder.RegisterType<FeatureFlagsProvider>().As<IFeatureFlagsProvider>().SingleInstance();
        builder.RegisterType<CancellationTokenProvider>().As<ICancellationTokenProvider>();
        await using var container = builder.Build();
        container.Resolve<IScanArgumentsProvider>().GetScanArguments().ShouldResolvePartialResults = partialResults;
        container.Resolve<IFeatureFlagsProvider>().GetFeatureFlags().MavenTemplateEnabled = mavenTemplate;

        // The Gradle wrapper is used only when an environment is passed in.
        var options = new GradleResolveOptions
        {
            MainGradle = "build.gradle",
            Modules = [new GradleModule { Name = "lib", ManifestFile = "lib/build.gradle" }],
            ExecutionEnvironment = environment,
            UseGradleWrapper = environment != null
        };
        var results = await container.Resolve<IDependencyResolver>().ResolveDependencies(_dir, "build.gradle", options);
        return results.ToArray();
    }

    [Fact]
    public async Task Resolves_root_and_module_trees_and_restores_the_build_file_its_left_shift_rewrite_changed()
    {
        // The task uses the deprecated << form, which the resolver rewrites while it runs and must
        // undo afterwards.
        var build = Write("build.gradle", Repositories + """
            allprojects { apply plugin: 'java' }
            dependencies { compile 't:a:1.0'; compile 't:b:2.0'; compile project(':lib') }
            task hello(type: Exec) << {
                println "hi ${name}"
            }
            """);
        Write("lib/build.gradle", "dependencies { compile 't:a:1.0'; testCompile 't:missing:9' }");

        // Partial results are off, yet lib still comes back as PartialResult, because t:missing:9
        // has no POM in the repository.
        var results = await Resolve(partialResults: false, mavenTemplate: false);

        Assert.Equal([("build.gradle", DependencyResolverStatus.Success), ("lib/build.gradle", DependencyResolverStatus.PartialResult)],
            results.Select(r => (r.PackageManagerFile, r.DependencyResolverStatus)));
        // In the root, a's child b resolves to 2.0: the direct t:b:2.0 wins under Gradle's default
        // highest-version conflict resolution, and lib, without it, keeps b:1.0.
        Assert.Equal(new() { ["a:1.0"] = (true, "b:2.0"), ["b:2.0"] = (true, "") }, Tree(results[0]));
        // missing:9 still appears with no children even though its POM does not exist.
        Assert.Equal(new() { ["a:1.0"] = (true, "b:1.0"), ["b:1.0"] = (false, ""), ["missing:9"] = (true, "") }, Tree(results[1]));
        // PreProcess turns "task hello(type: Exec) << { body }" into "task hello(type: Exec) {
        // doLast { body } }" and leaves everything before "task" as it was.
        Assert.Equal(build[..build.IndexOf("task")] + """
            task hello(type: Exec) { doLast {
                println "hi ${name}"
            } }
            """, new DeprecatedMethodsPreProcessor().PreProcess(build));
        // The file on disk equals what was written, so the rewrite made for the run has been
        // undone.
        Assert.Equal(build, Read("build.gradle"));
    }

    [Fact]
    public async Task Without_gradle_or_wrapper_nothing_is_resolved()
    {
        var build = Write("build.gradle", Repositories + "task x << { }");

        // PATH holds only the temporary folder, which has no gradle executable, and no wrapper
        // script is written, so Gradle cannot run even with partial results allowed.
        var result = Assert.Single(await Resolve(partialResults: true, mavenTemplate: false, new() { ["PATH"] = _dir }));

        Assert.Equal(("build.gradle", DependencyResolverStatus.NoDependenciesFound), (result.PackageManagerFile, result.DependencyResolverStatus));
        Assert.Empty(result.Dependencies);
        Assert.Equal(build, Read("build.gradle"));
    }

    [Fact]
    public async Task Failing_android_build_falls_back_to_a_generated_project_and_restores_its_files()
    {
        // The Android plugins and a gradle.properties pointing java.home at a missing path make
        // the real build fail. The dictionary keeps each file's original text for the final check.
        var files = new Dictionary<string, string>
        {
            ["build.gradle"] = Write("build.gradle", "apply plugin: 'com.android.application'\n" + Repositories + "dependencies { implementation 't:a:1.0' }\ntask x << { }"),
            ["lib/build.gradle"] = Write("lib/build.gradle", "apply plugin: 'com.android.library'\ndependencies {\n  implementation 't:b:1.0'\n  androidTestImplementation('t:b:2.0')\n}"),
            ["gradle.properties"] = Write("gradle.properties", "org.gradle.java.home=/missing\n")
        };

        var results = await Resolve(partialResults: true, mavenTemplate: true);

        Assert.All(results, r => Assert.Equal(DependencyResolverStatus.PartialResult, r.DependencyResolverStatus));
        Assert.Equal(new() { ["a:1.0"] = (true, "b:1.0"), ["b:1.0"] = (false, "") }, Tree(results[0]));
        // lib's implementation and androidTestImplementation lines both come through as childless
        // entries.
        Assert.Equal(new() { ["b:1.0"] = (true, ""), ["b:2.0"] = (true, "") }, Tree(results[1]));
        // Every file, including gradle.properties, must read back exactly as written after the
        // fallback has run.
        Assert.All(files, file => Assert.Equal(file.Value, Read(file.Key)));
    }

    [Fact]
    public async Task Failing_build_with_the_maven_template_flag_resolves_the_generated_poms()
    {
        var files = new Dictionary<string, string>
        {
            ["build.gradle"] = Write("build.gradle", "apply plugin: 'org.example.missing'\ndependencies {\n  compile 't:a:1.0'\n  testCompile group: 't', name: 'b', version: '2.0'\n}"),
            ["lib/build.gradle"] = Write("lib/build.gradle", "buildscript { dependencies { classpath 't:x:1' } }\ndependencies { compile('t:b:1.0') }")
        };

        var results = await Resolve(partialResults: true, mavenTemplate: true);

        Assert.Equal([("build.gradle", DependencyResolverStatus.PartialResult, ResolvingModuleType.Gradle), ("lib/build.gradle", DependencyResolverStatus.PartialResult, ResolvingModuleType.Gradle)],
            results.Select(r => (r.PackageManagerFile, r.DependencyResolverStatus, r.ResolvingModuleType)));
        Assert.Equal(["t:a:1.0 False", "t:b:2.0 True"], results[0].Dependencies.Values.Select(n => $"{n.Dependency} {n.Dependency.IsDev}").Order());
        Assert.Equal("t:b:1.0", Assert.Single(results[1].Dependencies.Values).Dependency.ToString());
        Assert.All(files, file => Assert.Equal(file.Value, Read(file.Key)));
    }
}

/*
 * Resolves the dependency trees of a Gradle project and its modules. ResolveDependencies saves the
 * build file, rewrites it through the deprecated-methods preprocessor, checks that Gradle or its
 * wrapper is present, then runs GenerateDependencyTree. Files saved in originalContentOfFiles are
 * written back once a run that finds Gradle or its wrapper ends, success or not. A
 * PackageManagerException in the normal flow leads, when partial results are allowed, to one
 * fallback run through a native Maven request or a regenerated project. All steps share one
 * _dependencyResolutionService, so each result is built by an ordered Reset, Set and End sequence.
 */
using Autofac.Features.Indexed;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Infra;
using Peldera.SourceResolver.Gradle.Fallback;
using Peldera.SourceResolver.Gradle.Models;
using Peldera.SourceResolver.Gradle.PreProcessors;
using Peldera.SourceResolver.Gradle.Services;
using Peldera.SourceResolver.Gradle.Translation;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;
using MoreLinq;
using System.IO.Abstractions;
using Peldera.SourceResolver.Infrastructure.CrossCuttingLogger;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using IFeatureFlags = Peldera.SourceResolver.Infrastructure.FeatureFlags.IFeatureFlags;
using MediatR;
using Peldera.SourceResolver.PackageManagersDomain.CrossPMCommunication;

namespace Peldera.SourceResolver.Gradle
{
    /// <summary>
    /// A result is always returned rather than thrown: failures become a status and message on the
    /// shared resolution service.
    /// </summary>
    public sealed class GradleDependencyResolver : IDependencyResolver
    {
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly IFileSystem _fileSystem;
        private readonly IPreProcessor _deprecatedMethodsPreProcessor;
        private readonly IGradleFallbackService _fallbackService;
        private readonly IGradleService _gradleService;
        private readonly IScanArguments _scanArguments;
        private readonly IExtendedLogger _logger;
        private readonly IExecutionTimeCollector _executionTimeCollector;
        private readonly IFeatureFlags _featureFlags;
        private readonly IMediator _mediator;
        /// <summary>
        /// Its CombinedCancellationToken is passed to every file read and write and to the mediator
        /// call.
        /// </summary>
        private readonly CancellationTokenContext _cancellationToken;

        public GradleDependencyResolver(
            IGradleService gradleService,
            IGradleFallbackService fallbackService,
            IIndex<string, IPreProcessor> preProcessors,
            IScanArgumentsProvider scanArgumentsProvider,
            IDependencyResolutionService dependencyResolutionService,
            IFileSystem fileSystem,
            IExtendedLogger logger,
            IExecutionTimeCollector executionTimeCollector,
            IFeatureFlagsProvider featureFlagsProvider,
            ICancellationTokenProvider cancellationTokenProvider,
            IMediator mediator)
        {
            _logger = logger;
            _gradleService = gradleService;
            _fallbackService = fallbackService;
            // Scan arguments and feature flags are fetched once, at construction, and kept for the
            // instance's lifetime.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _dependencyResolutionService = dependencyResolutionService;
            _fileSystem = fileSystem;
            // Takes the preprocessor registered under the DeprecatedMethodsPreProcessor type name
            // from the keyed collection.
            _deprecatedMethodsPreProcessor = preProcessors[nameof(DeprecatedMethodsPreProcessor)];
            _executionTimeCollector = executionTimeCollector;
            _featureFlags = featureFlagsProvider.GetFeatureFlags();
            _mediator = mediator;
            _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
        }

        /// <summary>
        /// On success this returns one result for the root manifest plus one per module, in module
        /// order. When Gradle is missing or an exception escapes, it returns the single result that
        /// the shared service ends with.
        /// </summary>
        public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
            string baseDirectory,
            string relativeFilePath,
            ResolveOptions resolveOptions)
        {
            // These checks reject a blank directory or path, and options of any type but
            // GradleResolveOptions, before any file is read or written.
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);
            Ensure.That($"Must be of type {typeof(GradleResolveOptions)}", resolveOptions is GradleResolveOptions);
            // Maps full file path to original content; every entry is written back when the
            // resolution ends, so anything added here gets restored.
            var originalContentOfFiles = new Dictionary<string, string>();
            var buildFilePath = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);
            // Only an existing build file is saved. If it is missing, it is neither preprocessed
            // nor restored.
            await KeepBuildFile(originalContentOfFiles, buildFilePath);

            if (originalContentOfFiles.TryGetValue(buildFilePath, out var fileContent))
            {
                // The rewritten content is on disk while Gradle runs, and the saved original is
                // what RestoreFiles puts back.
                await ChangeTasksToUseDoLast(buildFilePath, fileContent);
            }

            var workingDirectory = _fileSystem.Path.GetDirectoryName(buildFilePath); // calculated based on build file path since we assume build file could be as well at the sub projects directory
            // NoDependenciesFound is the status reported by the early return below when neither
            // Gradle nor the wrapper is found.
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Gradle);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.NoDependenciesFound);

            var gradleResolveOptions = (GradleResolveOptions) resolveOptions;
            var installationStatus = await _gradleService.IsInstalled(workingDirectory, gradleResolveOptions.UseGradleWrapper, gradleResolveOptions.ExecutionEnvironment);
            // Files are restored here because this return lies outside the try/finally below.
            if (!installationStatus.GradleInstalled && !installationStatus.GradleWrapperInstalled)
            {
                _logger.Error("Gradle package manager is not installed");
                await RestoreFiles(originalContentOfFiles);
                return _dependencyResolutionService.EndDependencyResolution().ToArray();
            }

            // Wrapper use now follows the detected state, not the requested flag. The same options
            // object is passed on and reused by the fallback.
            gradleResolveOptions.UseGradleWrapper = installationStatus.GradleWrapperInstalled;

            try
            {
                return await GenerateDependencyTree(baseDirectory, workingDirectory, relativeFilePath, gradleResolveOptions, originalContentOfFiles);
            }
            catch (PackageManagerException ex)
            {
                // A PackageManagerException carries its own status, which becomes the result
                // status. Any other exception is reported as IncompleteExecution.
                ex.Log(_logger);
                _dependencyResolutionService.SetDependencyResolverStatus(ex.Status);
                _dependencyResolutionService.SetMessage("Gradle package manager failed - " + ex.Message);
                return _dependencyResolutionService.EndDependencyResolution().ToArray();
            }
            catch (Exception ex)
            {
                _logger.Warning("GradleDependencyResolver failed.", ex);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.IncompleteExecution);
                _dependencyResolutionService.SetMessage("GradleDependencyResolver failed - " + ex.Message);
                return _dependencyResolutionService.EndDependencyResolution().ToArray();
            }
            finally
            {
                // This runs after every return or exception in the try, so files saved later by
                // the fallback are restored too.
                await RestoreFiles(originalContentOfFiles);
            }
        }

        /// <summary>
        /// Builds one result per entry: it resets the shared service, tags it with the entry's
        /// manifest and a Success or PartialResult status, feeds the text rows to the tree resolver
        /// and ends the resolution. A failure on one entry marks only that entry
        /// IncompleteExecution, and later entries are still processed. Example: the root plus two
        /// modules gives three results in the same order.
        /// </summary>
        private IEnumerable<DependencyResolutionResult> PopulateDependencyResolutionService(IEnumerable<DependencyServiceResolutionResult<IGradleTextTreeRow>> dependenciesListResults)
        {
            List<DependencyResolutionResult> treeBuilderResults = new List<DependencyResolutionResult>();
            foreach (var (textRows, isPartialResult, manifestFile) in dependenciesListResults)
            {
                try
                {
                    _dependencyResolutionService.ResetDependencyResolution();
                    _dependencyResolutionService.SetPackageManagerFile(manifestFile);
                    _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Gradle);
                    var dependencyResolverStatus = isPartialResult ? DependencyResolverStatus.PartialResult : DependencyResolverStatus.Success;
                    _dependencyResolutionService.SetDependencyResolverStatus(dependencyResolverStatus);
                    TextTreeDependencyResolver<IGradleTextTreeRow>.ResolveTreeDependencies(textRows, _dependencyResolutionService);
                    treeBuilderResults.Add(_dependencyResolutionService.EndDependencyResolution());
                }
                catch (Exception ex)
                {
                    _logger.Warning($"GradleDependencyResolver failed to build dependency tree for: {manifestFile}.", ex);
                    _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.IncompleteExecution);
                    _dependencyResolutionService.SetMessage("GradleDependencyResolver failed - " + ex.Message);
                    treeBuilderResults.Add(_dependencyResolutionService.EndDependencyResolution());
                }
            }

            return treeBuilderResults;
        }

        /// <summary>
        /// The when filter sends a failure to the fallback only if partial results are allowed and
        /// this is not already a fallback run; otherwise the exception reaches ResolveDependencies.
        /// Passing isFallback true on the rerun stops a second fallback, so there is at most one
        /// retry. Exceptions other than PackageManagerException never reach the fallback.
        /// </summary>
        private async Task<IEnumerable<DependencyResolutionResult>> GenerateDependencyTree(
            string projectDirectory,
            string workingDirectory,
            string relativeFilePath,
            GradleResolveOptions resolveOptions,
            Dictionary<string, string> originalContentOfFiles,
            bool isFallback = false)
        {
            try
            {
                // Time is recorded under the DependencyResolver flow, keyed by manifest path and
                // package manager.
                return await _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
                    () =>
                    {
                        return TryNormalFlow(workingDirectory, resolveOptions);
                    },
                    "DependencyResolver",
                    relativeFilePath,
                    Constants.PackageManager);
            }
            catch (PackageManagerException exception) when (_scanArguments.ShouldResolvePartialResults && !isFallback)
            {
                _logger.Info("GradleDependencyResolver failed while trying to resolve dependencies in standard way, working with fallback logic", exception);

                // This time is recorded as a fallback run, apart from the normal flow's timing.
                return await _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
                    () =>
                    {
                        return TryToFallback(projectDirectory, workingDirectory, relativeFilePath, resolveOptions, originalContentOfFiles);
                    },
                    "DependencyResolver",
                    relativeFilePath,
                    Constants.PackageManager,
                    isFallback: true);
            }
        }

        /// <summary>
        /// Collects the root tree first, labelled with MainGradle, then one tree per module in
        /// Modules order, each labelled with its manifest file. A module with no dependencies is
        /// still added and only logged.
        /// </summary>
        private async Task<IEnumerable<DependencyResolutionResult>> TryNormalFlow(
            string workingDirectory,
            GradleResolveOptions resolveOptions)
        {
            var dependenciesListResults = new List<DependencyServiceResolutionResult<IGradleTextTreeRow>>();
            // Any exception from the Gradle service aborts the whole flow and discards modules
            // already resolved. It is handled in GenerateDependencyTree or ResolveDependencies.
            var (dependencies, isPartialResult) = await _gradleService.ResolveDependencies(workingDirectory, resolveOptions.ExecutionEnvironment, resolveOptions.UseGradleWrapper);
            dependenciesListResults.Add(new DependencyServiceResolutionResult<IGradleTextTreeRow>
            {
                Dependencies = dependencies,
                IsPartialResult = isPartialResult,
                ManifestFileRelativePath = resolveOptions.MainGradle
            });

            foreach (var module in resolveOptions.Modules)
            {
                (dependencies, isPartialResult) = await _gradleService.ResolveModuleDependencies(workingDirectory, module.Name, resolveOptions.ExecutionEnvironment, resolveOptions.UseGradleWrapper);
                if (dependencies.IsNullOrEmpty())
                {
                    _logger.Info($"Resolved 0 dependencies for module {module.Name}");
                }

                dependenciesListResults.Add(new DependencyServiceResolutionResult<IGradleTextTreeRow>
                {
                    Dependencies = dependencies,
                    IsPartialResult = isPartialResult,
                    ManifestFileRelativePath = module.ManifestFile
                });
            }

            return PopulateDependencyResolutionService(dependenciesListResults);
        }

        /// <summary>
        /// If the Maven template flag is on and the project is not Android, this generates a Maven
        /// fallback and asks the native Maven resolver for the root and each module directory.
        /// Otherwise it generates a fallback Gradle project and reruns GenerateDependencyTree with
        /// isFallback true. In both branches every result ends as PartialResult.
        /// </summary>
        private async Task<IEnumerable<DependencyResolutionResult>> TryToFallback(
            string projectDirectory,
            string workingDirectory,
            string relativeFilePath,
            GradleResolveOptions resolveOptions,
            Dictionary<string, string> originalContentOfFiles)
        {
            // Module and properties files are captured before the fallback generator
            // overwrites them, so ResolveDependencies restores them when the resolution ends.
            await KeepModuleFiles(originalContentOfFiles, projectDirectory, resolveOptions.Modules);
            await KeepPropertiesFile(originalContentOfFiles, projectDirectory);
            var results = new List<DependencyResolutionResult>();
            // IsAndroidProject is only awaited when the flag is on.
            if (_featureFlags.MavenTemplateEnabled && !await _fallbackService.IsAndroidProject(workingDirectory))
            {
                await _fallbackService.GenerateFallbackMaven(projectDirectory, workingDirectory, resolveOptions.Modules);
                var result = await GetMavenApiResults(workingDirectory, resolveOptions.MainGradle);
                results.Add(result);
                foreach (var module in resolveOptions.Modules)
                {
                    // A module's working directory is the folder of its manifest under the project
                    // directory, and a bare file name gives the project directory itself. Example:
                    // 'app/build.gradle' under '/repo' gives '/repo/app'.
                    var moduleWorkingDir = _fileSystem.Path.Combine(projectDirectory, _fileSystem.Path.GetDirectoryName(module.ManifestFile) ?? string.Empty);
                    var moduleResult = await GetMavenApiResults(moduleWorkingDir, module.ManifestFile);
                    results.Add(moduleResult);
                }
            }
            else
            {
                await _fallbackService.GenerateFallbackProject(projectDirectory, workingDirectory, resolveOptions.Modules);
                // Exceptions from this rerun pass the filter in GenerateDependencyTree because
                // isFallback is true, so they reach ResolveDependencies.
                results = (await GenerateDependencyTree(projectDirectory, workingDirectory, relativeFilePath, resolveOptions, originalContentOfFiles, isFallback: true)).ToList();
                results.ForEach(x => x.DependencyResolverStatus = DependencyResolverStatus.PartialResult);
            }

            return results;
        }

        /// <summary>
        /// Only the first result of the mediator response is kept, and First throws if the response
        /// is empty. That result is then relabelled for the given Gradle manifest with a partial
        /// status.
        /// </summary>
        private async Task<DependencyResolutionResult> GetMavenApiResults(string workingDirectory, string manifest)
        {
            var resultsEnumerable = await _mediator.Send(new NativeMavenApiRequest(workingDirectory, ResolvingModuleType.Gradle), _cancellationToken.CombinedCancellationToken);
            var result = resultsEnumerable.First();
            SetDependencyResolutionProperties(result, manifest);
            return result;
        }

        private static void SetDependencyResolutionProperties(DependencyResolutionResult result, string manifestFile)
        {
            result.DependencyResolverStatus = DependencyResolverStatus.PartialResult;
            result.PackageManagerFile = manifestFile;
            result.ResolvingModuleType = ResolvingModuleType.Gradle;
        }

        /// <summary>
        /// All saved contents are written back concurrently, one write per distinct path key.
        /// </summary>
        private Task RestoreFiles(IDictionary<string, string> originalContentOfFiles) =>
            Task.WhenAll(originalContentOfFiles.Select(file => _fileSystem.WriteFileAsync(file.Key, file.Value, _cancellationToken.CombinedCancellationToken)));

        /// <summary>
        /// A null or empty preprocessor output leaves the build file as it was.
        /// </summary>
        private async Task ChangeTasksToUseDoLast(string path, string fileContent)
        {
            fileContent = _deprecatedMethodsPreProcessor.PreProcess(fileContent);
            if (!fileContent.IsNullOrEmpty())
            {
                await _fileSystem.WriteFileAsync(path, fileContent, _cancellationToken.CombinedCancellationToken);
            }
        }

        /// <summary>
        /// Paths are deduplicated, so modules sharing a manifest read it once. The reads run
        /// concurrently and are added only after all finish. Dictionary Add throws on a path that
        /// is already saved.
        /// </summary>
        private async Task KeepModuleFiles(IDictionary<string, string> originalFiles, string projectDirectory, IEnumerable<GradleModule> modules)
        {
            var parallelTasks = modules.Select(module => _fileSystem.Path.Combine(projectDirectory, module.ManifestFile)).Distinct()
                .ToDictionary(filePath => filePath, filePath => _fileSystem.ReadFileAsync(filePath, _logger, _cancellationToken.CombinedCancellationToken));

            await Task.WhenAll(parallelTasks.Select(x => x.Value));
            // Result does not block here because WhenAll has already completed every read.
            parallelTasks.ForEach(t => originalFiles.Add(t.Key, t.Value.Result));
        }

        private async Task KeepPropertiesFile(IDictionary<string, string> originalFiles, string projectDirectory)
        {
            var propertiesPath = _fileSystem.Path.Combine(projectDirectory, Constants.PropertiesFileName);
            // A missing properties file is not saved, so it is not written back.
            if (_fileSystem.File.Exists(propertiesPath))
            {
                originalFiles.Add(propertiesPath, await _fileSystem.ReadFileAsync(propertiesPath, _logger, _cancellationToken.CombinedCancellationToken));
            }
        }

        private async Task KeepBuildFile(IDictionary<string, string> originalFiles, string fullFilePath)
        {
            // An empty path or a missing file is skipped without error.
            if (!string.IsNullOrEmpty(fullFilePath) && _fileSystem.File.Exists(fullFilePath))
            {
                originalFiles.Add(fullFilePath, await _fileSystem.ReadFileAsync(fullFilePath, _logger, _cancellationToken.CombinedCancellationToken));
            }
        }
    }
}

/*
 * Locates a Gradle executable, runs it as a child process with the requested environment, and
 * turns the text of its dependencies task into tree rows. IsInstalled probes the wrapper script
 * and runs gradle --version. The two resolve methods differ only in the task name and share
 * ResolveTask, which throws PackageManagerException when the process can't start or doesn't
 * succeed. Cancelling the scan kills the child's whole process tree.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Abstractions;
using Peldera.Infra;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Gradle.Models;
using Peldera.SourceResolver.Gradle.Translation;
using Peldera.SourceResolver.Infrastructure.CrossCuttingLogger;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Gradle.Services
{
    /// <summary>
    /// Runs `gradle` (or the project's `gradlew`) and reads its `dependencies` report.
    /// </summary>
    public class GradleService : IGradleService
    {
        private const string GradleCommand = "gradle";
        private const string DependenciesTask = "dependencies";

        private readonly IFileSystem _fileSystem;
        private readonly CancellationTokenContext _cancellationToken;

        public GradleService(IFileSystem fileSystem, ICancellationTokenProvider cancellationTokenProvider)
        {
            _fileSystem = fileSystem;
            _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
        }

        public async Task<GradleInstallationStatus> IsInstalled(string workingDirectory, bool useGradleWrapper, IDictionary<string, string> executionEnvironment)
        {
            // The wrapper counts as installed only when it was requested and its script exists.
            var wrapperInstalled = useGradleWrapper && _fileSystem.File.Exists(WrapperPath(workingDirectory));
            var gradle = FindGradle(executionEnvironment);
            // Gradle counts only when it is found on a PATH and --version succeeds; this check
            // runs even when the wrapper is available.
            var gradleInstalled = gradle != null && (await Run(workingDirectory, gradle, "--version", executionEnvironment)).Succeeded;
            return new GradleInstallationStatus(gradleInstalled, wrapperInstalled);
        }

        public Task<(IEnumerable<IGradleTextTreeRow> Dependencies, bool IsPartialResult)> ResolveDependencies(string workingDirectory, IDictionary<string, string> executionEnvironment, bool useGradleWrapper) =>
            ResolveTask(workingDirectory, DependenciesTask, executionEnvironment, useGradleWrapper);

        /// <summary>
        /// For the module app the task becomes :app:dependencies, run from the same working
        /// directory.
        /// </summary>
        public Task<(IEnumerable<IGradleTextTreeRow> Dependencies, bool IsPartialResult)> ResolveModuleDependencies(string workingDirectory, string moduleName, IDictionary<string, string> executionEnvironment, bool useGradleWrapper) =>
            ResolveTask(workingDirectory, $":{moduleName}:{DependenciesTask}", executionEnvironment, useGradleWrapper);

        private async Task<(IEnumerable<IGradleTextTreeRow> Dependencies, bool IsPartialResult)> ResolveTask(string workingDirectory, string task, IDictionary<string, string> executionEnvironment, bool useGradleWrapper)
        {
            // The wrapper's existence isn't checked here; when no gradle is found on PATH the bare
            // name is passed and the OS lookup decides. A failed start ends in
            // PackageManagerException.
            var command = useGradleWrapper ? WrapperPath(workingDirectory) : FindGradle(executionEnvironment) ?? GradleCommand;
            var result = await Run(workingDirectory, command, string.Format(Constants.GradleDependencyTreeRunArgumentsFormat, task), executionEnvironment);
            if (!result.Succeeded)
            {
                throw new PackageManagerException($"Gradle {task} exited with {result.ExitCode}: {result.Error.Trim()}", DependencyResolverStatus.PackageManagerFailed);
            }

            // The rows are materialized once, so the IsFailed scan and the caller don't translate
            // the output twice.
            var rows = GradleDependencyTreeTranslator.ToRows(result.Output).ToList();
            return (rows, rows.Any(row => row.IsFailed));
        }

        private async Task<CommandResult> Run(string workingDirectory, string command, string arguments, IDictionary<string, string> executionEnvironment)
        {
            // Shell execution has to be off for stream redirection and for the Environment entries
            // below to take effect.
            var startInfo = new ProcessStartInfo(command, arguments)
            {
                WorkingDirectory = workingDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            foreach (var (name, value) in executionEnvironment.EmptyIfNull())
            {
                // The environment starts as a copy of this process's variables, so these entries
                // add to them or override them.
                startInfo.Environment[name] = value;
            }

            Process process;
            try
            {
                process = Process.Start(startInfo)!;
            }
            catch (Win32Exception ex)
            {
                throw new PackageManagerException($"Could not start {command}: {ex.Message}", DependencyResolverStatus.PackageManagerFailed, ex);
            }

            using (process)
            using (_cancellationToken.CombinedCancellationToken.Register(() => process.Kill(true)))
            {
                // Both streams are drained at the same time, before the wait, so a child blocked
                // on a full pipe buffer can't stall the wait.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                // On cancellation the registration kills the whole process tree, and this wait
                // throws OperationCanceledException.
                await process.WaitForExitAsync(_cancellationToken.CombinedCancellationToken);
                return new CommandResult { ExitCode = process.ExitCode, Output = await output, Error = await error };
            }
        }

        private string WrapperPath(string workingDirectory) =>
            _fileSystem.Path.Combine(workingDirectory, OperatingSystem.IsWindows() ? Constants.WrapperScriptWindowsFileName : Constants.WrapperScriptUnixFileName);

        /// <summary>
        /// `gradle` on the PATH of the execution environment, else of this process; null when absent.
        /// </summary>
        private string FindGradle(IDictionary<string, string> executionEnvironment)
        {
            // A PATH key in the execution environment takes precedence over this process's PATH.
            var path = executionEnvironment != null && executionEnvironment.TryGetValue("PATH", out var environmentPath) ? environmentPath : Environment.GetEnvironmentVariable("PATH");
            // On Windows each directory is tried for gradle.bat before gradle.exe.
            var names = OperatingSystem.IsWindows() ? new[] { GradleCommand + ".bat", GradleCommand + ".exe" } : new[] { GradleCommand };
            // Directories are tried in PATH order and the first existing file wins. For example,
            // /opt/gradle/bin:/usr/bin checks /opt/gradle/bin/gradle first, and an empty or
            // missing PATH gives null.
            return (path ?? string.Empty).Split(_fileSystem.Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .SelectMany(directory => names.Select(name => _fileSystem.Path.Combine(directory, name)))
                .FirstOrDefault(_fileSystem.File.Exists);
        }
    }
}

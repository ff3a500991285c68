/*
 * Rewrites a Gradle project into a simpler form in one of two ways. It either turns the build
 * files into plain Java builds that keep only repositories and dependencies, or it writes Maven
 * pom.xml files that list the declared dependencies. Both ways pull blocks out with
 * BuildScriptBlocks.Find and then match declarations with regular expressions. The root build file
 * comes from the working directory, while module build files and gradle.properties are resolved
 * against the project directory, and every read and write passes the scan's combined cancellation
 * token.
 */
using System.IO.Abstractions;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Gradle.Models;
using Peldera.SourceResolver.Infrastructure.CrossCuttingLogger;
using Peldera.SourceResolver.Infrastructure.FileSystem;

namespace Peldera.SourceResolver.Gradle.Fallback
{
    public class GradleFallbackService : IGradleFallbackService
    {
        private const string PomFileName = "pom.xml";
        private const string GradleSettingsPrefix = "org.gradle.";

        /// <summary>
        /// Matches a quoted plugin id such as 'com.android.application' or "com.android.library"
        /// anywhere in the root build file.
        /// </summary>
        private static readonly Regex AndroidPlugin = new Regex(@"['""]com\.android\.[\w.]+['""]");

        // `conf 'g:n:v'`, `conf("g:n:v")`, `conf group: 'g', name: 'n', version: 'v'`
        private static readonly Regex DeclaredDependency = new Regex(
            @"(?:^|[{;])\s*(?<configuration>\w+)\s*\(?\s*(?:['""](?<group>[^:'""]+):(?<name>[^:'""]+):(?<version>[^:'""@]+)|group\s*:\s*['""](?<group>[^'""]+)['""]\s*,\s*name\s*:\s*['""](?<name>[^'""]+)['""]\s*,\s*version\s*:\s*['""](?<version>[^'""]+))",
            RegexOptions.Multiline);

        // the first word of each declaration in a dependencies block (declarations start a line or follow `{` or `;`)
        private static readonly Regex ConfigurationName = new Regex(@"(?:^|[{;])\s*(?<configuration>[a-zA-Z]\w*)\s*(?:[('""]|\w+\s*[:(])", RegexOptions.Multiline);

        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;
        private readonly CancellationTokenContext _cancellationToken;

        public GradleFallbackService(IFileSystem fileSystem, IExtendedLogger logger, ICancellationTokenProvider cancellationTokenProvider)
        {
            _fileSystem = fileSystem;
            _logger = logger;
            _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
        }

        public async Task<bool> IsAndroidProject(string workingDirectory)
        {
            var buildFile = BuildFile(workingDirectory);
            // A missing root build file means not Android; the file is read only when it exists.
            return _fileSystem.File.Exists(buildFile) && AndroidPlugin.IsMatch(await Read(buildFile));
        }

        public async Task GenerateFallbackProject(string projectDirectory, string workingDirectory, IEnumerable<GradleModule> modules)
        {
            var rootBuildFile = BuildFile(workingDirectory);
            var root = await Read(rootBuildFile);
            // the Java plugin and the root's repositories reach the modules through allprojects
            await Write(rootBuildFile,
                $"allprojects {Constants.BeginBlock}\n{Constants.DefaultTab}apply plugin: 'java-library'\n{string.Join("\n", BuildScriptBlocks.Find(root, "repositories"))}\n{Constants.EndBlock}\n" + PlainBuild(root, withRepositories: false));

            // Module paths are joined to the project directory and deduplicated, so a build file
            // shared by several modules is rewritten once, from its original text.
            foreach (var buildFile in modules.Select(module => _fileSystem.Path.Combine(projectDirectory, module.ManifestFile)).Distinct())
            {
                await Write(buildFile, PlainBuild(await Read(buildFile), withRepositories: true));
            }

            var propertiesFile = _fileSystem.Path.Combine(projectDirectory, Constants.PropertiesFileName);
            if (_fileSystem.File.Exists(propertiesFile))
            {
                // Drops lines whose first non-blank text starts with org.gradle., so
                // org.gradle.jvmargs=-Xmx2g goes while version=1.0 stays. Splitting on a newline
                // leaves any carriage returns in place, so CRLF endings survive the join.
                var properties = (await Read(propertiesFile)).Split('\n').Where(line => !line.TrimStart().StartsWith(GradleSettingsPrefix));
                await Write(propertiesFile, string.Join("\n", properties));
            }
        }

        public async Task GenerateFallbackMaven(string projectDirectory, string workingDirectory, IEnumerable<GradleModule> modules)
        {
            // The root pom goes into the working directory, and each module pom goes beside that
            // module's build file under the project directory.
            await WritePom(workingDirectory, BuildFile(workingDirectory));
            foreach (var module in modules)
            {
                // A bare file name has an empty directory part, so its pom lands in the project
                // directory itself; app/build.gradle puts it in app.
                var moduleDirectory = _fileSystem.Path.Combine(projectDirectory, _fileSystem.Path.GetDirectoryName(module.ManifestFile) ?? string.Empty);
                await WritePom(moduleDirectory, _fileSystem.Path.Combine(projectDirectory, module.ManifestFile));
            }
        }

        /// <summary>
        /// The build's repositories and dependencies blocks, with every configuration they use declared.
        /// </summary>
        private static string PlainBuild(string content, bool withRepositories)
        {
            var dependencies = string.Join("\n", BuildScriptBlocks.Find(content, "dependencies"));
            // Each distinct first word of a declaration becomes a maybeCreate line, so a
            // configuration no longer supplied by a plugin still exists. For implementation
            // 'a:b:1' and kapt 'c:d:2' the lines are maybeCreate('implementation') and
            // maybeCreate('kapt'); the dependencies header itself doesn't match because a brace
            // follows the word.
            var configurations = ConfigurationName.Matches(dependencies).Select(match => match.Groups["configuration"].Value).Distinct()
                .Select(configuration => $"configurations.maybeCreate('{configuration}')\n");
            var repositories = withRepositories ? string.Join("\n", BuildScriptBlocks.Find(content, "repositories")) + "\n" : string.Empty;
            // Configurations come first, so they exist before the dependencies block uses them.
            return string.Concat(configurations) + repositories + dependencies + "\n";
        }

        private async Task WritePom(string directory, string buildFile)
        {
            XNamespace pom = "http://maven.apache.org/POM/4.0.0";
            var declarations = string.Join("\n", BuildScriptBlocks.Find(await Read(buildFile), "dependencies"));
            // Only declarations with a group, a name and a version match: implementation 'a:b' and
            // implementation project(':lib') are skipped, and the version stops before @, so
            // 'g:n:1.2@aar' gives 1.2. A configuration that starts with test, such as
            // testImplementation, gets test scope; all others get compile.
            var dependencies = DeclaredDependency.Matches(declarations).Select(match => new XElement(pom + "dependency",
                new XElement(pom + "groupId", match.Groups["group"].Value),
                new XElement(pom + "artifactId", match.Groups["name"].Value),
                new XElement(pom + "version", match.Groups["version"].Value),
                new XElement(pom + "scope", match.Groups["configuration"].Value.StartsWith("test") ? "test" : "compile")));
            // The groupId is always fallback and the version 0; the artifactId is the last segment
            // of the directory's full path, so a relative '.' still yields the folder's name.
            var project = new XElement(pom + "project",
                new XElement(pom + "modelVersion", "4.0.0"),
                new XElement(pom + "groupId", "fallback"),
                new XElement(pom + "artifactId", _fileSystem.Path.GetFileName(_fileSystem.Path.GetFullPath(directory))),
                new XElement(pom + "version", "0"),
                new XElement(pom + "dependencies", dependencies));
            await Write(_fileSystem.Path.Combine(directory, PomFileName), project.ToString());
        }

        private string BuildFile(string directory) => _fileSystem.Path.Combine(directory, Constants.ManifestFileName);

        private Task<string> Read(string path) => _fileSystem.ReadFileAsync(path, _logger, _cancellationToken.CombinedCancellationToken);

        private Task Write(string path, string content) => _fileSystem.WriteFileAsync(path, content, _cancellationToken.CombinedCancellationToken);
    }
}

/*
 * Shared values for the Gradle resolver: names of the build, settings, properties, lock and
 * wrapper files, the argument template for the dependency-tree run, Java home variable names and
 * language version defaults, regex group keys, indentation and block markers, and the package
 * manager and language labels.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.Gradle
{
    // ReSharper disable once ClassNeverInstantiated.Global
    public static class Constants
    {
        public const string ManifestFileName = "build.gradle";

        public const string KtsManifestFileName = "build.gradle.kts";

        public const string SettingsFileName = "settings.gradle";
        public const string KtsSettingsFileName = "settings.gradle.kts";

        public const string PropertiesFileName = "gradle.properties";

        /// <summary>
        /// This is a property rather than a field, so each read builds a new ScanFilePattern
        /// instance.
        /// </summary>
        public static ScanFilePattern LockFilePattern => new ScanFilePattern("*.lockfile");

        public const string WrapperJarFileName = "gradle-wrapper.jar";

        public const string WrapperPropertiesFileName = "gradle-wrapper.properties";

        public const string WrapperScriptUnixFileName = "gradlew";

        public const string WrapperScriptWindowsFileName = "gradlew.bat";

        // setting -q quiet flag which Disables logging of messages with log level LIFECYCLE
        public const string GradleDependencyTreeRunArgumentsFormat = "-q --no-daemon --no-parallel {0}";

        public const string GradleIgnoreProxyFlags = "-Dhttp.proxyHost -Dhttps.proxyHost";

        public const string Java17HomeVarName = "JAVA_HOME_17";

        public const string Java8HomeVarName = "JAVA_HOME_8";

        public const string JavaHomeVarName = "JAVA_HOME";

        public const string DefaultLanguageVersionFeatureFlagOn = "21";

        public const string DefaultLanguageVersionFeatureFlagOff = "11";
        
        public const int MinGradleVersionForJavaAbove8 = 5;

        public const string VersionGroupKey = "Version";
        public const string SecondaryVersionGroupKey = "SecondaryVersion";

        /// <summary>
        /// One indentation level is four spaces.
        /// </summary>
        public const string DefaultTab = "    ";
        public const string BeginBlock = "{";
        public const string EndBlock = "}";

        /// <summary>
        /// The package manager label is also the key under which execution times are recorded.
        /// </summary>
        public const string PackageManager = "Gradle";
        public const string Language = "Java";
    }
}

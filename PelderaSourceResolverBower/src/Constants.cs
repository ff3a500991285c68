/*
 * Fixed Bower file names: the package manifest and the configuration file.
 */
namespace Peldera.SourceResolver.Bower;

public static class Constants
{
    public const string ManifestFileName = "bower.json";
    public const string ConfigurationFileName = ".bowerrc";
}

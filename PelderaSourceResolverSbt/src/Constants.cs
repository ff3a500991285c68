/*
 * File names for an sbt build definition, its properties and its options.
 */
namespace Peldera.SourceResolver.Sbt;

public static class Constants
{
    public const string ManifestFileName = "build.sbt";
    public const string PropertiesFileName = "build.properties";
    public const string OptionsFileName = ".sbtopts";
}

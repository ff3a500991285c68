using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Gradle.Translation
{
    /// <summary>
    /// Reads the rows of a `dependencies` report; lines that are not tree rows (banner, configuration
    /// titles, legends) are skipped.
    /// </summary>
    public static class GradleDependencyTreeTranslator
    {
        private const int IndentWidth = 5;

        private static readonly Regex TreeRow = new Regex(@"^(?<indent>(?:[| ] {4})*)[+\\]--- (?<dependency>.+)$");

        private static readonly Regex Coordinates = new Regex(@"^(?<group>[^:\s]+):(?<name>[^:\s]+)(?::(?<version>[^\s:]+))?(?: -> (?<resolved>\S+))?");

        public static IEnumerable<GradleTextTreeRow> ToRows(string report)
        {
            foreach (var line in report.Split('\n'))
            {
                var row = TreeRow.Match(line.TrimEnd());
                if (!row.Success)
                {
                    continue;
                }

                var dependency = row.Groups["dependency"].Value;
                var coordinates = Coordinates.Match(dependency);
                yield return new GradleTextTreeRow
                {
                    Hierarchy = row.Groups["indent"].Length / IndentWidth,
                    // project dependencies are resolved as modules of their own; (n) marks a
                    // configuration that Gradle does not resolve
                    ShouldBeIgnored = dependency.StartsWith("project ") || dependency.EndsWith(" (n)") || !coordinates.Success,
                    GroupId = coordinates.Groups["group"].Value,
                    Name = coordinates.Groups["name"].Value,
                    Version = coordinates.Groups["resolved"].Success ? coordinates.Groups["resolved"].Value : coordinates.Groups["version"].Value,
                    IsFailed = dependency.EndsWith(" FAILED")
                };
            }
        }
    }
}

using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Gradle
{
    /// <summary>
    /// Finds `name { ... }` blocks in a Groovy build script by counting braces.
    /// </summary>
    internal static class BuildScriptBlocks
    {
        /// <summary>
        /// Index of the brace that closes the one at openBraceIndex, or -1 when it is never closed.
        /// </summary>
        public static int FindBlockEnd(string text, int openBraceIndex)
        {
            var depth = 0;
            for (var i = openBraceIndex; i < text.Length; i++)
            {
                if (text[i] == Constants.BeginBlock[0])
                {
                    depth++;
                }
                else if (text[i] == Constants.EndBlock[0] && --depth == 0)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Every closed `name { ... }` block, at any depth, except those inside `buildscript { ... }`.
        /// </summary>
        public static IEnumerable<string> Find(string text, string name)
        {
            var buildscripts = Matches(text, "buildscript").ToList();
            return Matches(text, name)
                .Where(block => !buildscripts.Any(buildscript => buildscript.Start < block.Start && block.Start < buildscript.End))
                .Select(block => text[block.Start..(block.End + 1)]);
        }

        private static IEnumerable<(int Start, int End)> Matches(string text, string name) =>
            Regex.Matches(text, $@"\b{name}\s*\{{")
                .Select(match => (match.Index, FindBlockEnd(text, match.Index + match.Length - 1)))
                .Where(block => block.Item2 >= 0);
    }
}

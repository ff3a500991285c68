/*
 * Finds each left-shift task with a regex, locates its closing brace by counting, and splices the
 * body into a doLast block. It repeats until no such task remains or a body is never closed.
 */
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Gradle.PreProcessors
{
    /// <summary>
    /// Rewrites `task name &lt;&lt; { ... }` (removed in Gradle 5) to `task name { doLast { ... } }`;
    /// other text is left as it is.
    /// </summary>
    public class DeprecatedMethodsPreProcessor : IPreProcessor
    {
        private static readonly Regex LeftShiftTask = new Regex(@"(?<task>\btask\s+[\w$]+(?:\s*\([^)]*\))?)\s*<<\s*\{");

        public string PreProcess(string fileContent)
        {
            var match = LeftShiftTask.Match(fileContent);
            while (match.Success)
            {
                var bodyStart = match.Index + match.Length;
                var end = BuildScriptBlocks.FindBlockEnd(fileContent, bodyStart - 1);
                if (end < 0)
                {
                    break;
                }

                // The input task hello << { println 'hi' } becomes task hello { doLast { println
                // 'hi' } }; arguments in parentheses, such as (type: Copy), stay in the task
                // group.
                fileContent = fileContent[..match.Index] + match.Groups["task"].Value + " { doLast {" + fileContent[bodyStart..end] + "} }" + fileContent[(end + 1)..];
                // Resuming one character after the match finds later tasks without matching the
                // rewritten text again, since it no longer contains <<.
                match = LeftShiftTask.Match(fileContent, match.Index + 1);
            }

            return fileContent;
        }
    }
}

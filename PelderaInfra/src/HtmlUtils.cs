/*
 * Removes everything from each < to the nearest following >, so "<b>Hi</b>" becomes "Hi".
 */
using System.Text.RegularExpressions;

namespace Peldera.Infra;

public static class HtmlUtils
{
    private const string HtmlTagRegEx = "<.*?>";

    public static string StripHtmlTags(string htmlPage) =>
        Regex.Replace(htmlPage, HtmlTagRegEx, "");
}

namespace Peldera.Collectors.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Joins two parts with exactly one separator between them, e.g. "a/" and "/b" give "a/b".
    /// </summary>
    public static string JoinWithSeparator(this string first, string second, char separator) =>
        $"{first.TrimEnd(separator)}{separator}{second.TrimStart(separator)}";
}

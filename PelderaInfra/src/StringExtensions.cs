/*
 * String and sequence helpers for null-or-empty checks, plus a JSON test that filters by bracket
 * shape before it pays for a parse.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Peldera.Infra;

public static class StringExtensions
{
    public static bool IsNullOrEmpty(this string? value) => string.IsNullOrEmpty(value);

    public static bool IsNullOrWhitespace(this string? value) => string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// True only for a JSON object or array; a bare word or number is not taken as JSON.
    /// </summary>
    public static bool IsJson(this string? value)
    {
        var text = value?.Trim();
        // The shape check rejects text such as abc or 42 without parsing; {a} passes it, then
        // fails in JsonDocument.Parse and returns false, while "  [1,2] " is trimmed and returns
        // true.
        if (text.IsNullOrEmpty() ||
            !(text!.StartsWith('{') && text.EndsWith('}') || text.StartsWith('[') && text.EndsWith(']')))
            return false;

        try
        {
            // The parsed document is only needed to prove the text parses, so it is disposed at
            // once.
            using var _ = JsonDocument.Parse(text);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}

public static class EnumerableExtensions
{
    public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T>? source) => source ?? Enumerable.Empty<T>();

    /// <summary>
    /// Any() reads at most one element to decide.
    /// </summary>
    public static bool IsNullOrEmpty<T>(this IEnumerable<T>? source) => source is null || !source.Any();
}

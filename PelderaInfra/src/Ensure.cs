/*
 * Guard helpers such as the Ensure.That call in ConfigurationProvider; NotNull throws
 * ArgumentNullException, the others a plain ArgumentException, and That carries no parameter name.
 */
using System;

namespace Peldera.Infra;

/// <summary>
/// Argument guards; each throws an ArgumentException naming the argument or the broken rule.
/// </summary>
public static class Ensure
{
    public static void NotNull(string name, object? value)
    {
        if (value is null)
            throw new ArgumentNullException(name);
    }

    /// <summary>
    /// Whitespace-only text such as " " fails here but passes NotNullOrEmpty.
    /// </summary>
    public static void NotNullOrWhitespace(string name, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException($"{name} must not be null or whitespace", name);
    }

    public static void NotNullOrEmpty(string name, string? value)
    {
        if (string.IsNullOrEmpty(value))
            throw new ArgumentException($"{name} must not be null or empty", name);
    }

    /// <summary>
    /// The message comes first and the condition second.
    /// </summary>
    public static void That(string message, bool condition)
    {
        if (!condition)
            throw new ArgumentException(message);
    }
}

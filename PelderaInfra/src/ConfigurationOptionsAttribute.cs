using System;

namespace Peldera.Infra;

/// <summary>
/// How ConfigurationProvider fills a setting: DefaultValue when it is unset, AllowDefault to leave
/// it at its type's default instead of failing, Alias for a second variable name.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ConfigurationOptionsAttribute : Attribute
{
    public object? DefaultValue { get; set; }

    public bool AllowDefault { get; set; }

    public string? Alias { get; set; }
}

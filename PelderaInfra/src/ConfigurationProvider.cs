using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Peldera.Infra;

/// <summary>
/// Builds settings interfaces from environment variables named like their properties.
/// </summary>
public static class ConfigurationProvider
{
    /// <summary>
    /// Each property of T (and of the interfaces T extends) is read from the variable of its name,
    /// or else of its Alias, ignoring case; an unset one takes its DefaultValue, else its type's
    /// default when AllowDefault, else an error naming the variable.
    /// </summary>
    public static T LoadFromEnvironmentVariables<T>() where T : class
    {
        Ensure.That($"{typeof(T)} must be an interface", typeof(T).IsInterface);

        var variables = Environment.GetEnvironmentVariables().Cast<DictionaryEntry>()
            .GroupBy(e => (string)e.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => (string?)g.First().Value, StringComparer.OrdinalIgnoreCase);

        var configuration = DispatchProxy.Create<T, ConfigurationProxy>();
        var values = ((ConfigurationProxy)(object)configuration).Values;
        foreach (var property in new[] { typeof(T) }.Concat(typeof(T).GetInterfaces()).SelectMany(i => i.GetProperties()))
            values[property.Name] = Load(property, variables);

        return configuration;
    }

    private static object? Load(PropertyInfo property, IReadOnlyDictionary<string, string?> variables)
    {
        var options = property.GetCustomAttribute<ConfigurationOptionsAttribute>();
        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;

        if (variables.TryGetValue(property.Name, out var text) ||
            options?.Alias != null && variables.TryGetValue(options.Alias, out text))
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text!);

        if (options?.DefaultValue != null)
            return options.DefaultValue is string defaultText
                ? TypeDescriptor.GetConverter(type).ConvertFromInvariantString(defaultText)
                : Convert.ChangeType(options.DefaultValue, type, CultureInfo.InvariantCulture);

        if (options?.AllowDefault == true)
            return property.PropertyType.IsValueType ? Activator.CreateInstance(property.PropertyType) : null;

        throw new InvalidOperationException(
            $"Environment variable {property.Name} is not set for {property.DeclaringType?.Name}.{property.Name}");
    }

    /// <summary>
    /// Answers the interface's property getters and setters from its values.
    /// </summary>
    public class ConfigurationProxy : DispatchProxy
    {
        internal Dictionary<string, object?> Values { get; } = new();

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            var name = targetMethod!.Name;
            if (name.StartsWith("set_"))
            {
                Values[name[4..]] = args![0];
                return null;
            }

            if (name.StartsWith("get_"))
                return Values[name[4..]];

            throw new NotSupportedException($"{name} is not a settings property");
        }
    }
}

using System.Diagnostics.CodeAnalysis;
using Peldera.Logging.Abstractions.Interfaces;
using Newtonsoft.Json;

namespace Peldera.Collectors.Converters.JsonConverters;

/// <summary>
/// A class that flags a custom deserializer. Covers the need for a CanWrite that returns false
/// </summary>
[ExcludeFromCodeCoverage]
public abstract class CustomDeserializerConverter : JsonConverter
{
    /// <summary>
    /// Static and shared by every derived converter; it stays null until something assigns it.
    /// </summary>
    protected static IExtendedLogger Logger { get; set; } = null!;

    public override bool CanWrite => false;

    /// <summary>
    /// Accepts any type, so it must be applied through attributes, not registered globally.
    /// </summary>
    public override bool CanConvert(Type objectType) => true;


    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        // Unreachable through the serializer while CanWrite is false.
        throw new NotSupportedException();
    }
}

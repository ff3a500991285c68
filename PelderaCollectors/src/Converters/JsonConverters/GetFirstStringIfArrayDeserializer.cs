using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Peldera.Collectors.Converters.JsonConverters;

/// <summary>
/// Used for Older RDS versions where generators returned strings but now return Arrays
/// Json has this as:    {"GeneratorDefinitionOptions":["0"],...
/// </summary>
public sealed class GetFirstStringIfArrayDeserializer : CustomDeserializerConverter
{
    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        JToken jObject = JToken.Load(reader);
        // For an array only the first element is kept, and an empty array yields null.
        return jObject.Type == JTokenType.Array
            ? jObject.First?.ToString()
            : jObject.ToString();
    }
}

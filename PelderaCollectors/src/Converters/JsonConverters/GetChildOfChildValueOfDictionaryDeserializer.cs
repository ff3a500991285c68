using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Peldera.Collectors.Converters.JsonConverters;

/// <summary>
/// This will parse out a value from a child of child. a.k.a a Grandchild value as a string.
/// EXAMPLE;
/// {"param1":  --IGNORED--  { "child": --VALUE--  "key": "default"} }
/// </summary>
public sealed class GetChildOfChildValueOfDictionaryDeserializer : CustomDeserializerConverter
{
    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        JToken jObject = JToken.Load(reader);
        // Takes the first child of the first child as text, e.g. {"a":{"b":"x"}} gives "x";
        // returns null when either level is empty.
        return jObject.First?.First?.First?.First?.ToString();
    }
}

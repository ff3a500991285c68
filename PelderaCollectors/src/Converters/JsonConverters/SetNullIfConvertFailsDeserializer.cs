using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Peldera.Collectors.Converters.JsonConverters;

/// <summary>
/// Deserializing may fail when the object expected is not an array but the json value is an array.
/// This deserializer will try to get the value and return null instead of failing when serialization error occurs
/// </summary>
public sealed class SetNullIfConvertFailsDeserializer<T> : CustomDeserializerConverter
{
    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        JToken jObject = JToken.Load(reader);

        try
        {
            // Only JsonSerializationException becomes null; a JsonReaderException or any other
            // exception still propagates.
            return JsonConvert.DeserializeObject<T>(jObject.ToString());
        }
        catch (JsonSerializationException)
        {
            return null;
        }
    }
}

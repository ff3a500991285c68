/*
 * Reads one JSON token as T, except that an empty array yields null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Peldera.Collectors.Converters.JsonConverters;

public sealed class DictionaryOrArrayConverter<T> : CustomDeserializerConverter
{    
    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(T);
    }

    public override object? ReadJson(JsonReader reader, Type? objectType, object? existingValue, JsonSerializer serializer)
    {
        JToken jObject = JToken.Load(reader);

        // Only [] becomes null; objects, scalars and non-empty arrays all go through ToObject<T>.
        if (jObject is { Type: JTokenType.Array, HasValues: false })
        {
            return null;
        }

        return jObject.ToObject<T>();
    }
}

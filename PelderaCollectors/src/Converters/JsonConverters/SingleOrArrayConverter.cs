/*
 * Reads a value that may be a single item, a flat array or an array nested in an array, and
 * returns it as a List<T>.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Peldera.Collectors.Converters.JsonConverters;

public sealed class SingleOrArrayConverter<T> : CustomDeserializerConverter
{
    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(List<T>);
    }

    public override object? ReadJson(JsonReader reader, Type? objectType, object? existingValue, JsonSerializer serializer)
    {
        JToken jArray = JToken.Load(reader);

        // Example: [[1,2],[3]] yields [1,2] and drops the later inner arrays, while a bare 5
        // yields [5].
        if (jArray.Type == JTokenType.Array)
        {
            return jArray.First?.Type == JTokenType.Array
                ? jArray.First.ToObject<List<T>>()
                : jArray.ToObject<List<T>>();
        }

        return new List<T> { jArray.ToObject<T>()! };
    }
}

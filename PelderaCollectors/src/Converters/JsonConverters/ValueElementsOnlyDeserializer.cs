/*
 * Reads a List<T> from each array element's first child, or returns null if any step throws.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Peldera.Collectors.Converters.JsonConverters;

/// <summary>
/// This will convert:  ["typeName",{"key1":"value1", "key2":"value2"}] => [{"key1":"value1", "key2":"value2"}]
/// </summary>
public sealed class ValueElementsOnlyDeserializer<T> : CustomDeserializerConverter
{
    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        JToken jObject = JToken.Load(reader);

        try
        {
            // Scalars and empty containers have no First and are skipped; each other element's
            // first child is re-parsed as T from its text.
            return jObject.Where(t => t.First != null).Select(t => JsonConvert.DeserializeObject<T>(t.First!.ToString()!)).ToList();
        }
        catch (Exception)
        {
            return null;
        }
    }
}

using Peldera.Infra;
using Newtonsoft.Json;

namespace Peldera.Collectors.Converters.JsonConverters;

/// <summary>
/// Custom Converter to resolve all properties using JsonPropertyAttribute to JsonPath
/// These options can also be provided to individual properties with the JsonConvert attribute
/// To be used with other custom converters.
/// </summary>
public sealed class ClassJsonPathDeserializer : CustomDeserializerConverter
{
    public override object? ReadJson(JsonReader reader, Type? objectType, object? existingValue, JsonSerializer serializer)
    {
        // JObject.Load requires the current token to be an object; an array or scalar at this
        // position makes it throw.
        Newtonsoft.Json.Linq.JObject jObject = Newtonsoft.Json.Linq.JObject.Load(reader);
        // The target type needs a public parameterless constructor, since properties are filled
        // one by one after creation.
        object targetObjectInstance = Activator.CreateInstance(objectType!)!;

        // Cycle through every property in the target object class
        foreach (var objectProperty in objectType!.GetProperties().Where(i => i.CanRead && i.CanWrite))
        {
            // Get property name
            string? jsonPath = objectProperty.GetCustomAttributes(true).OfType<JsonPropertyAttribute>().FirstOrDefault()?.PropertyName;

            // This conversion strategy only works for concrete class definitions with JsonProperty attribute
            if (string.IsNullOrEmpty(jsonPath))
            {
                // Properties without a JsonProperty name are left at their constructor default.
                continue;
            }

            // Evaluate the Json path
            var jsonToken = jObject.SelectToken(jsonPath);

            // Ignore if null
            if (jsonToken == null || jsonToken.Type == Newtonsoft.Json.Linq.JTokenType.Null)
            {
                // A missing path and an explicit JSON null are treated alike, so the property
                // keeps its default.
                continue;
            }

            // Evaluate Object property JsonConverter
            SerializePropertyAndRunAdditionalConverters(serializer, objectProperty, jsonToken, targetObjectInstance);
        }

        return targetObjectInstance;
    }

    private static void SerializePropertyAndRunAdditionalConverters(JsonSerializer serializer, System.Reflection.PropertyInfo objectProperty, Newtonsoft.Json.Linq.JToken jsonToken, object targetObjectInstance)
    {
        // Only the first JsonConverter attribute on a property is used.
        var jsonConverterAttribute = objectProperty.GetCustomAttributes(true)
            .OfType<JsonConverterAttribute>()
            .FirstOrDefault();

        object? targetJsonValue = null;
        if (jsonConverterAttribute == null)
        {
            // No Converter, just serialize the contents
            var converters = serializer.Converters.ToList();
            serializer.Converters.Clear();
            // Clearing the shared serializer's converter list keeps this converter from being
            // re-entered for nested values; the caller's converters are put back afterwards.
            targetJsonValue = jsonToken.ToObject(objectProperty.PropertyType, serializer);
            converters.ForEach(serializer.Converters.Add);
        }
        else
        {
            // Converter, handle to the converter the evaluation of the token
            var propertyAttributeConverter = (JsonConverter?)Activator.CreateInstance(jsonConverterAttribute.ConverterType);
            // If no converter instance can be created, the property is left unset.
            if (propertyAttributeConverter == null)
            {
                return;
            }

            // The token is re-serialized to text and parsed again with only the attribute's
            // converter, so serializer settings do not reach it.
            targetJsonValue = JsonConvert.DeserializeObject(FixStringJsonFormat(jsonToken.ToString()), objectProperty.PropertyType, propertyAttributeConverter);
        }

        objectProperty.SetValue(targetObjectInstance, targetJsonValue, null);
    }

    /// <summary>
    /// JsonConvert.DeserializeObject requires strings to have quotes or they cannot be deserialized.
    /// eg. the string `{"key":broken"}` is not correct Json
    /// </summary>
    private static string FixStringJsonFormat(string input)
    {
        if (!input.IsJson())
        {
            // Non-JSON text is wrapped as a quoted JSON string, e.g. abc becomes "abc".
            return JsonConvert.SerializeObject(input);
        }

        return input;
    }
}

/*
 * Deserializes a JSON file into the nested Package type with Newtonsoft.Json and prints the result
 * indented, so each property shows what came out of the input.
 */
using Newtonsoft.Json;
using Peldera.Collectors.Converters.JsonConverters;

namespace Peldera.Example;

/// <summary>
/// json &lt;file&gt;: reads the file into Package by JSON paths and the shape converters of Peldera.Collectors.
/// </summary>
public static class JsonJob
{
    public static Task RunAsync(string[] args)
    {
        // The ! only silences the nullable warning and adds no check.
        var package = JsonConvert.DeserializeObject<Package>(File.ReadAllText(args[0]))!;
        Console.WriteLine(JsonConvert.SerializeObject(package, Formatting.Indented));
        // Nothing here awaits, so a completed task is returned to match the Func<string[], Task>
        // signature shared by the jobs.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Newtonsoft uses the class-level converter for the whole Package, while each property pairs a
    /// dotted source path with the converter named for its own value shape.
    /// </summary>
    [JsonConverter(typeof(ClassJsonPathDeserializer))]
    public sealed class Package
    {
        [JsonProperty("info.name")]
        public string? Name { get; set; }

        [JsonProperty("info.authors")]
        [JsonConverter(typeof(SingleOrArrayConverter<string>))]
        public List<string>? Authors { get; set; }

        [JsonProperty("info.license")]
        [JsonConverter(typeof(DictionaryOrArrayConverter<Dictionary<string, string>>))]
        public Dictionary<string, string>? License { get; set; }

        [JsonProperty("info.version")]
        [JsonConverter(typeof(GetFirstStringIfArrayDeserializer))]
        public string? Version { get; set; }

        [JsonProperty("dist")]
        [JsonConverter(typeof(GetChildOfChildValueOfDictionaryDeserializer))]
        public string? Tarball { get; set; }

        [JsonProperty("repository")]
        [JsonConverter(typeof(SetNullIfConvertFailsDeserializer<Dictionary<string, string>>))]
        public Dictionary<string, string>? Repository { get; set; }

        [JsonProperty("files")]
        [JsonConverter(typeof(ValueElementsOnlyDeserializer<Dictionary<string, string>>))]
        public List<Dictionary<string, string>>? Files { get; set; }
    }
}

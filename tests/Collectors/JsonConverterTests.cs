/*
 * Deserializes one JSON document into Target, whose class-level ClassJsonPathDeserializer fills
 * each property from the dotted and indexed path in its JsonProperty name and then applies that
 * property's own converter. The first test traces every converter against the sample document. It
 * also shows that null or absent paths leave initializer values alone. The second test checks that
 * converters in the caller's settings still apply around Target. The third test checks
 * ValueElementsOnlyDeserializer on its own.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Peldera.Collectors.Converters.JsonConverters;

namespace Peldera.Tests.Collectors;

public class JsonConverterTests
{
    [JsonConverter(typeof(ClassJsonPathDeserializer))]
    public sealed class Target
    {
        /// <summary>
        /// The index picks the second element of a.b, so the expected name is "y", not "x".
        /// </summary>
        [JsonProperty("a.b[1].name")]
        public string? Name { get; set; }

        [JsonProperty("a.count")]
        public int Count { get; set; } = -1;

        /// <summary>
        /// a.missing is present but null in the JSON, and the test expects the initializer's
        /// "kept", so a null token does not overwrite the property.
        /// </summary>
        [JsonProperty("a.missing")]
        public string Missing { get; set; } = "kept";

        /// <summary>
        /// This property has no JsonProperty path, so nothing maps to it and it keeps "untouched".
        /// </summary>
        public string Unmapped { get; set; } = "untouched";

        /// <summary>
        /// "tags" holds the single string "solo", which the converter turns into a one-element
        /// list.
        /// </summary>
        [JsonProperty("tags")]
        [JsonConverter(typeof(SingleOrArrayConverter<string>))]
        public List<string>? Tags { get; set; }

        /// <summary>
        /// "nested" is [[1, 2], [3]], and the test expects [1, 2], the first inner array.
        /// </summary>
        [JsonProperty("nested")]
        [JsonConverter(typeof(SingleOrArrayConverter<int>))]
        public List<int>? Nested { get; set; }

        /// <summary>
        /// "empty" is an empty array and the test expects null, while the object under "map" gives
        /// a dictionary with k = 1.
        /// </summary>
        [JsonProperty("empty")]
        [JsonConverter(typeof(DictionaryOrArrayConverter<Dictionary<string, int>>))]
        public Dictionary<string, int>? Empty { get; set; }

        [JsonProperty("map")]
        [JsonConverter(typeof(DictionaryOrArrayConverter<Dictionary<string, int>>))]
        public Dictionary<string, int>? Map { get; set; }

        /// <summary>
        /// ["2.0", "1.0"] yields "2.0", the first element, while the plain string "true" under
        /// "plain" passes through unchanged.
        /// </summary>
        [JsonProperty("versions")]
        [JsonConverter(typeof(GetFirstStringIfArrayDeserializer))]
        public string? Version { get; set; }

        [JsonProperty("plain")]
        [JsonConverter(typeof(GetFirstStringIfArrayDeserializer))]
        public string? Plain { get; set; }

        /// <summary>
        /// "grand" is { param1: { child: "v", key: "default" } }, and the test expects "v", the
        /// value under param1's "child" key.
        /// </summary>
        [JsonProperty("grand")]
        [JsonConverter(typeof(GetChildOfChildValueOfDictionaryDeserializer))]
        public string? Grandchild { get; set; }

        /// <summary>
        /// [1, 2] cannot become a dictionary, so this property is set to null instead of the
        /// deserialization failing.
        /// </summary>
        [JsonProperty("list")]
        [JsonConverter(typeof(SetNullIfConvertFailsDeserializer<Dictionary<string, int>>))]
        public Dictionary<string, int>? NotADictionary { get; set; }

        /// <summary>
        /// From [[{ k: v }, "type"], []], the test expects exactly one dictionary, so neither the
        /// string beside the object nor the empty inner array adds an entry.
        /// </summary>
        [JsonProperty("typed")]
        [JsonConverter(typeof(ValueElementsOnlyDeserializer<Dictionary<string, string>>))]
        public List<Dictionary<string, string>>? Values { get; set; }
    }

    private const string Json = """
        {
          "a": { "b": [{ "name": "x" }, { "name": "y" }], "count": 4, "missing": null },
          "tags": "solo", "nested": [[1, 2], [3]], "empty": [], "map": { "k": 1 },
          "versions": ["2.0", "1.0"], "plain": "true", "grand": { "param1": { "child": "v", "key": "default" } },
          "list": [1, 2], "typed": [[{ "k": "v" }, "type"], []]
        }
        """;

    [Fact]
    public void FillsPropertiesFromJsonPathsThroughTheirConverters()
    {
        var target = JsonConvert.DeserializeObject<Target>(Json)!;

        Assert.Equal("y", target.Name);
        Assert.Equal(4, target.Count);
        Assert.Equal("kept", target.Missing);
        Assert.Equal("untouched", target.Unmapped);
        Assert.Equal(new[] { "solo" }, target.Tags);
        Assert.Equal(new[] { 1, 2 }, target.Nested);
        Assert.Null(target.Empty);
        Assert.Equal(1, target.Map!["k"]);
        Assert.Equal("2.0", target.Version);
        Assert.Equal("true", target.Plain);
        Assert.Equal("v", target.Grandchild);
        Assert.Null(target.NotADictionary);
        Assert.Equal("v", Assert.Single(target.Values!)["k"]);
    }

    [Fact]
    public void LeavesTheCallersConvertersInPlace()
    {
        // The date "13.12.2026" can only parse through this day-first format, so it proves the
        // caller's converter is still active after Target's class converter has run.
        var settings = new JsonSerializerSettings { Converters = { new IsoDateTimeConverter { DateTimeFormat = "dd.MM.yyyy" } } };

        // The $$ raw string keeps the JSON's single braces literal, and {{Json}} splices the whole
        // document in as Item1 of the tuple.
        var (target, date) = JsonConvert.DeserializeObject<(Target, DateTime)>($$"""{ "Item1": {{Json}}, "Item2": "13.12.2026" }""", settings);

        Assert.Equal("y", target.Name);
        Assert.Equal(new DateTime(2026, 12, 13), date);
    }

    [Fact]
    public void ValueElementsOnlyGivesNullWhenAnElementDoesNotConvert()
    {
        var converter = new ValueElementsOnlyDeserializer<Dictionary<string, string>>();

        // The only inner element, "text", is not a dictionary, so the whole list comes back null
        // rather than empty.
        Assert.Null(JsonConvert.DeserializeObject<List<Dictionary<string, string>>>("""[["text"]]""", converter));
    }
}

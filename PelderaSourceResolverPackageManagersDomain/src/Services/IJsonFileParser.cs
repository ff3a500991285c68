/*
 * Deserializes JSON into T from a file or a string, and tests whether text is a JSON object.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Services;

public interface IJsonFileParser
{
    T Parse<T>(string filePath);
    T ParseString<T>(string serializedObject);
    bool IsJsonObject(string jsonString);
}

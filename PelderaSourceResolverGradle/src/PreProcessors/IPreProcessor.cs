namespace Peldera.SourceResolver.Gradle.PreProcessors
{
    /// <summary>
    /// Rewrites a build file's text before Gradle runs it.
    /// </summary>
    public interface IPreProcessor
    {
        string PreProcess(string fileContent);
    }
}

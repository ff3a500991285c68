namespace Peldera.SourceResolver.Infrastructure.ScanConfiguration;

/// <summary>
/// A file-name pattern (wildcards allowed) of files a scan picks up.
/// </summary>
public class ScanFilePattern
{
    public ScanFilePattern(string pattern)
    {
        Pattern = pattern;
    }

    public string Pattern { get; }
}

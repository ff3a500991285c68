namespace Peldera.SourceResolver.Sbt.Models;

/// <summary>
/// One row of sbt's dependency tree output.
/// </summary>
public class SbtTextTreeRow
{
}

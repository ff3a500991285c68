namespace Peldera.SourceResolver.CommandExecution;

/// <summary>
/// What a finished command left: its exit code and the text it wrote.
/// </summary>
public class CommandResult
{
    public int ExitCode { get; set; }
    public string Output { get; set; }
    public string Error { get; set; }
    public bool Succeeded => ExitCode == 0;
}

using Peldera.Infra;

namespace Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

/// <summary>
/// Reads the scan arguments from the environment once and hands out the same instance.
/// </summary>
public class ScanArgumentsProvider : IScanArgumentsProvider
{
    private readonly Lazy<IScanArguments> _scanArguments = new(ConfigurationProvider.LoadFromEnvironmentVariables<IScanArguments>);

    public IScanArguments GetScanArguments() => _scanArguments.Value;
}

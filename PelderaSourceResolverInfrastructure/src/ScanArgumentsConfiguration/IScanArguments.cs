using Peldera.Infra;

namespace Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

public interface IScanArguments
{
    /// <summary>
    /// Lets a resolver fall back to a partial result when its normal run fails.
    /// </summary>
    [ConfigurationOptions(DefaultValue = false)]
    bool ShouldResolvePartialResults { get; set; }
}

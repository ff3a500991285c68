/*
 * Hands out the scan arguments that shape how a resolver runs.
 */
namespace Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

public interface IScanArgumentsProvider
{
    IScanArguments GetScanArguments();
}

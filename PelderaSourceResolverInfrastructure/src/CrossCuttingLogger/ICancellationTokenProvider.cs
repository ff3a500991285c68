/*
 * Hands out the cancellation context that a scan's work shares.
 */
namespace Peldera.SourceResolver.Infrastructure.CrossCuttingLogger;

public interface ICancellationTokenProvider
{
    CancellationTokenContext GetScanCancellationToken();
}

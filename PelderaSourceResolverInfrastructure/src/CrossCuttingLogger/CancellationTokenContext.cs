namespace Peldera.SourceResolver.Infrastructure.CrossCuttingLogger;

/// <summary>
/// The scan's cancellation, shared by everything that works for the scan.
/// </summary>
public class CancellationTokenContext
{
    public CancellationTokenContext(CancellationToken combinedCancellationToken)
    {
        CombinedCancellationToken = combinedCancellationToken;
    }

    public CancellationToken CombinedCancellationToken { get; }
}

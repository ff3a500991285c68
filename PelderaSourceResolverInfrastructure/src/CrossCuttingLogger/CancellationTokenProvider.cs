using Peldera.Infra;

namespace Peldera.SourceResolver.Infrastructure.CrossCuttingLogger;

/// <summary>
/// One cancellation context per provider, cancelled after the scan timeout read from the environment.
/// </summary>
public class CancellationTokenProvider : ICancellationTokenProvider
{
    private readonly Lazy<CancellationTokenContext> _context = new(() =>
    {
        var seconds = ConfigurationProvider.LoadFromEnvironmentVariables<IScanTimeoutConfiguration>().ScanTimeoutInSeconds;
        var timeout = seconds > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(seconds)).Token : CancellationToken.None;
        return new CancellationTokenContext(timeout);
    });

    public CancellationTokenContext GetScanCancellationToken() => _context.Value;
}

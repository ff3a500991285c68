/*
 * Times an async action and always logs its elapsed milliseconds, with the flow, manifest, package
 * manager, fallback flag and outcome as structured data.
 */
using System.Diagnostics;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Infrastructure.MetricsCollectors;

public class ExecutionTimeCollector : IExecutionTimeCollector
{
    private readonly IExtendedLogger _logger;

    public ExecutionTimeCollector(IExtendedLogger logger)
    {
        _logger = logger;
    }

    public async Task<T> CollectExecutionTimeForManifestFileByFlowAsync<T>(Func<Task<T>> action, string flow, string manifestFile, string packageManager, bool isFallback = false)
    {
        var stopwatch = Stopwatch.StartNew();
        var succeeded = false;
        try
        {
            var result = await action();
            // Set only after the await returns, so an action that throws or is cancelled is logged
            // as not succeeded.
            succeeded = true;
            return result;
        }
        finally
        {
            // Runs in finally, so failures are logged too before the exception propagates.
            _logger.Info($"{packageManager} {flow} for {manifestFile} took {stopwatch.ElapsedMilliseconds} ms",
                data: new { flow, manifestFile, packageManager, isFallback, succeeded, elapsedMilliseconds = stopwatch.ElapsedMilliseconds });
        }
    }
}

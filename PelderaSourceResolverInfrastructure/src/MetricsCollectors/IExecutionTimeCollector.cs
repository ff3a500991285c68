namespace Peldera.SourceResolver.Infrastructure.MetricsCollectors;

public interface IExecutionTimeCollector
{
    /// <summary>
    /// Runs the action and logs how long the flow took for the manifest file, failed or not.
    /// </summary>
    Task<T> CollectExecutionTimeForManifestFileByFlowAsync<T>(Func<Task<T>> action, string flow, string manifestFile, string packageManager, bool isFallback = false);
}

/*
 * Groups incoming items into arrays and runs an action on each array, flushing a partial batch
 * once no item has arrived within the timeout. Items pass through a block that restarts a one-shot
 * timer, then into a batch block of batchSize, then into an action block that runs up to
 * degreeOfParallelism batches at once. Completion flows down the chain, so CompleteAndWait and
 * Dispose finish every stage in order.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Peldera.Infra;

public sealed class TimeoutBatchActionBlock<T> : IDisposable
{
    private readonly Timer _triggerBatchTimer;
    private readonly TransformBlock<T, T> _resetTimerBlock;
    private readonly BatchBlock<T> _batchBlock;
    private readonly ActionBlock<T[]> _actionBlock;
    private readonly CancellationToken _cancellationToken;

    public TimeoutBatchActionBlock(
        int degreeOfParallelism,
        int batchSize,
        TimeSpan timeout,
        Action<T[]> action,
        CancellationToken cancellationToken = default)
    {
        _cancellationToken = cancellationToken;
        _batchBlock = new BatchBlock<T>(
            batchSize, new GroupingDataflowBlockOptions { CancellationToken = cancellationToken });
        _actionBlock = new ActionBlock<T[]>(action,
            new ExecutionDataflowBlockOptions
            {
                CancellationToken = cancellationToken, MaxDegreeOfParallelism = degreeOfParallelism
            });
        // Created without a due time, the timer stays idle until the first item arrives.
        _triggerBatchTimer = new Timer(_ => _batchBlock.TriggerBatch());
        _resetTimerBlock = new TransformBlock<T, T>(i =>
        {
            // Each item pushes the deadline out again: with batchSize 100 and a 2-second timeout,
            // 30 items followed by silence give one call with 30 items after 2 seconds.
            _triggerBatchTimer.Change(timeout, Timeout.InfiniteTimeSpan);
            return i;
        });
        _resetTimerBlock.LinkTo(_batchBlock, new DataflowLinkOptions { PropagateCompletion = true });
        _batchBlock.LinkTo(_actionBlock, new DataflowLinkOptions { PropagateCompletion = true });
    }

    public async Task SendAsync(T item) =>
        await _resetTimerBlock.SendAsync(item, _cancellationToken);

    public async Task CompleteAndWait()
    {
        _resetTimerBlock?.Complete();
        if (_resetTimerBlock?.Completion != null)
            await _resetTimerBlock?.Completion;
        if (_batchBlock?.Completion != null)
            await _batchBlock?.Completion;
        if (_actionBlock?.Completion != null)
            await _actionBlock?.Completion;
    }

    public void Dispose()
    {
        CompleteAndWait().Await();
        _triggerBatchTimer?.Dispose();
    }
}

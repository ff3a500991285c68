/*
 * Runs one background loop per worker that reads the stream named after TMessage as the group
 * named after TConsumer, turns each entry's JSON back into a TMessage and passes it on. Start
 * makes sure the group exists and launches the loop; DisposeAsync cancels it and waits for it to
 * end. Read and consume errors are logged and the loop goes on.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Peldera.Distributed.Redis.Configuration;
using Peldera.Distributed.Redis.Db;
using StackExchange.Redis;

namespace Peldera.Distributed.Queue
{
    /// <summary>
    /// Reads the message type's stream as the consumer's group and hands each entry to the consumer;
    /// an entry is acknowledged once the consumer has taken it, and one that failed stays pending.
    /// </summary>
    public class RedisConsumerWorker<TConsumer, TMessage> : IConsumerWorker<TConsumer, TMessage>, IAsyncDisposable
        where TConsumer : IDistributedConsumer<TMessage>
    {
        private readonly TConsumer _consumer;
        private readonly IRedisDatabaseProvider _databaseProvider;
        private readonly IRedisStreamsConfiguration _configuration;
        private readonly ILogger<RedisConsumerWorker<TConsumer, TMessage>> _logger;
        private readonly CancellationTokenSource _cancellation = new();
        /// <summary>
        /// The same key RedisDistributedPublisher writes to: the message type's full name.
        /// </summary>
        private readonly string _stream = RedisDistributedPublisher.StreamName(typeof(TMessage));
        /// <summary>
        /// Two consumer types of one message each get every entry; processes running the same
        /// consumer share a group and split its entries.
        /// </summary>
        private readonly string _group = typeof(TConsumer).FullName;
        private Task _reading;

        public RedisConsumerWorker(TConsumer consumer, IRedisDatabaseProvider databaseProvider, IRedisStreamsConfiguration configuration,
            ILogger<RedisConsumerWorker<TConsumer, TMessage>> logger)
        {
            _consumer = consumer;
            _databaseProvider = databaseProvider;
            _configuration = configuration;
            _logger = logger;
        }

        public void Start()
        {
            var database = _databaseProvider.ConnectionMultiplexer.GetDatabase();
            try
            {
                // A new group starts at the stream's end: it gets the entries added from now on.
                database.StreamCreateConsumerGroup(_stream, _group, StreamPosition.NewMessages);
            }
            catch (RedisServerException e) when (e.Message.StartsWith("BUSYGROUP"))
            {
                // The group exists: it goes on after the last entry it was given.
            }
            _reading = Task.Run(() => ReadAsync(database, _cancellation.Token));
        }

        private async Task ReadAsync(IDatabase database, CancellationToken cancellationToken)
        {
            // Each process reads under its own name, so entries it took and did not acknowledge
            // stay pending under that name.
            var consumerName = $"{Environment.MachineName}-{Environment.ProcessId}";
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    StreamEntry[] entries = [];
                    try
                    {
                        // With no position given, only entries never delivered to the group are
                        // read, so pending ones are not read again by this loop.
                        entries = await database.StreamReadGroupAsync(_stream, _group, consumerName, count: _configuration.RedisStreamsReadBatchSize);
                    }
                    catch (RedisException e)
                    {
                        _logger.LogError(e, "Reading stream {Stream} as {Group} failed", _stream, _group);
                    }
                    foreach (var entry in entries)
                    {
                        try
                        {
                            await _consumer.ConsumeAsync(JsonSerializer.Deserialize<TMessage>(entry[RedisDistributedPublisher.MessageField].ToString()));
                            // If deserializing or ConsumeAsync throws, the ack is skipped and the
                            // entry stays pending; a failed ack leaves a consumed entry pending
                            // too.
                            await database.StreamAcknowledgeAsync(_stream, _group, entry.Id);
                        }
                        catch (Exception e)
                        {
                            _logger.LogError(e, "Entry {Id} of stream {Stream} was not consumed", entry.Id, _stream);
                        }
                    }
                    // Only an empty or failed read sleeps; a full batch goes straight to the next
                    // read. Cancellation during the delay ends the loop.
                    if (entries.Length == 0)
                    {
                        await Task.Delay(_configuration.RedisStreamsPollIntervalInMs, cancellationToken);
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Cancel first so the loop stops at its next check or delay; work already running
            // finishes before the await returns.
            _cancellation.Cancel();
            if (_reading != null)
            {
                await _reading;
            }
        }
    }
}

/*
 * A shared test fixture holding a Kafka connection and logger read from environment variables. It
 * also holds one producer that writes to a fresh random topic, and it makes consumers, each with
 * its own new consumer group. ConsumeAsync runs a consumer until it has the wanted number of
 * messages and then cancels it.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.MessageAccessInfra.Configuration;
using Peldera.MessageAccessInfra.Core;

namespace Peldera.Tests.MessageAccess;

/// <summary>
/// The broker comes from KAFKABOOTSTRAPSERVERS (the KafkaBroker stand-in started by .ci/run).
/// </summary>
public sealed class KafkaFixture : IDisposable
{
    public const string ServiceName = "tests-service";

    public IKafkaConnectionConfiguration Connection { get; } = ConfigurationProvider.LoadFromEnvironmentVariables<IKafkaConnectionConfiguration>();
    public IExtendedLogger Logger { get; } = new ExtendedLoggerFactory(ConfigurationProvider.LoadFromEnvironmentVariables<ICustomLoggerConfiguration>(), []).CreateLogger();
    public MessageProducerConfiguration ProducerConfiguration { get; } = new() { DestinationTopic = NewName(), ServiceName = ServiceName };
    public KafkaMessageProducer Producer { get; }

    public KafkaFixture()
    {
        Producer = new KafkaMessageProducer(Connection, ProducerConfiguration, Logger, new CorrelationManager(ProducerConfiguration));
    }

    /// <summary>
    /// "t" plus 32 hex digits gives each call a unique name, so topics and groups never clash
    /// between runs.
    /// </summary>
    public static string NewName() => "t" + Guid.NewGuid().ToString("N");

    public KafkaMessageConsumer Consumer(string topic) =>
        new(Connection, new MessageConsumerConfiguration { SourceTopic = topic, ConsumingGroup = NewName() }, Logger);

    /// <summary>
    /// Runs the consumer until it has handed over count messages (or 30 s passed).
    /// </summary>
    public static async Task<List<Message>> ConsumeAsync(KafkaMessageConsumer consumer, int count)
    {
        var messages = new List<Message>();
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Cancelling once the count is reached is the only way StartAsync ends early, so the
        // expected OperationCanceledException is how the method waits. After the 30 s timeout, it
        // returns whatever messages arrived.
        consumer.OnNewMessage = message =>
        {
            messages.Add(message);
            if (messages.Count == count)
                cancel.Cancel();
        };
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => consumer.StartAsync(cancel.Token));
        return messages;
    }

    /// <summary>
    /// Only the producer is owned here; callers must dispose the consumers they create.
    /// </summary>
    public void Dispose() => Producer.Dispose();
}

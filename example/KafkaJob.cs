/*
 * Sends messages through KafkaMessageProducer and reads this run's ones back with
 * KafkaMessageConsumer, with the logging, connection, producer and consumer settings taken from
 * environment variables. An object goes to the given topic with a correlation, a storage path goes
 * to the bucket route, and an int is tried the same way to show its error. Then one consumer per
 * topic runs until it sees a message from this run or 30 seconds pass.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.MessageAccessInfra.Configuration;
using Peldera.MessageAccessInfra.Core;
using Peldera.MessageAccessInfra.Exceptions;
using Peldera.MessageAccessInfra.Extensions;

namespace Peldera.Example;

/// <summary>
/// kafka [&lt;topic&gt;] [&lt;path&gt;]: sends an object message to the topic and a bucket path to
/// DestinationTopic through KafkaMessageProducer, then consumes both with KafkaMessageConsumer.
/// </summary>
public static class KafkaJob
{
    public static async Task RunAsync(string[] args)
    {
        var topic = args.Length > 0 ? args[0] : "peldera-objects";
        // The default path is unique per run: Guid format N gives 32 hex digits without dashes.
        var path = args.Length > 1 ? args[1] : $"bucket/reports/{Guid.NewGuid():N}.json";
        var logger = new ExtendedLoggerFactory(ConfigurationProvider.LoadFromEnvironmentVariables<ICustomLoggerConfiguration>(), []).CreateLogger();
        var connection = ConfigurationProvider.LoadFromEnvironmentVariables<IKafkaConnectionConfiguration>();
        var producerConfiguration = ConfigurationProvider.LoadFromEnvironmentVariables<IMessageProducerConfiguration>();

        using var producer = new KafkaMessageProducer(connection, producerConfiguration, logger, new CorrelationManager(producerConfiguration));
        var item = new { Name = "report", Size = 42 };
        var correlation = new CorrelationInfo(Guid.NewGuid());
        // The correlation is attached to item before the message is built, so
        // SetCorrelationFrom(item) below has it to refer to. Its CorrelationId is what the
        // consumer later matches.
        await producer.CorrelationManager.SetCorrelation(item, correlation);
        await producer.BuildMessage(item).SetCorrelationFrom(item).SetMessageTarget("reports").SetTopic(topic).SendAsync(default);
        await producer.BuildMessage(path).SendToBucketAsync(default);
        try
        {
            // An int payload, unlike the path string above, is expected to be rejected with
            // MessageAccessException, whose ErrorCode is printed.
            await producer.BuildMessage(42).SendToBucketAsync(default);
        }
        catch (MessageAccessException e)
        {
            Console.WriteLine($"{e.ErrorCode}: {e.Message}");
        }

        foreach (var source in new[] { topic, producerConfiguration.DestinationTopic })
        {
            // The configuration is reloaded for each topic because SourceTopic and ConsumingGroup
            // are changed in place. Reusing one object would append a second suffix to the group.
            var consumerConfiguration = ConfigurationProvider.LoadFromEnvironmentVariables<IMessageConsumerConfiguration>();
            consumerConfiguration.SourceTopic = source;
            // A new group per run and topic reads from the start without waiting for a former member's timeout.
            consumerConfiguration.ConsumingGroup += "-" + Guid.NewGuid().ToString("N");
            // The 30-second limit ends the wait when no matching message arrives, and the handler
            // cancels the same source on its first match.
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var consumer = new KafkaMessageConsumer(connection, consumerConfiguration, logger);
            consumer.OnNewMessage = message =>
            {
                // Only this run's messages: older ones stay on the topic.
                if (message.CorrelationInfo!.CorrelationId != correlation.CorrelationId && message.GetStoragePath() != path)
                    return;
                // A message without an object payload prints its storage path instead.
                Console.WriteLine($"{source}: id {message.Id} targets [{string.Join(", ", message.Targets)}] " +
                                  $"{message.GetObjectFromMessage() ?? "path " + message.GetStoragePath()} " +
                                  $"correlation {message.CorrelationInfo!.CorrelationId} from {message.CorrelationInfo.SentFrom}");
                cancel.Cancel();
            };
            try
            {
                // Cancellation, by a match or by the timeout, comes out of StartAsync as
                // OperationCanceledException, which is swallowed so the loop moves on to the next
                // topic.
                await consumer.StartAsync(cancel.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}

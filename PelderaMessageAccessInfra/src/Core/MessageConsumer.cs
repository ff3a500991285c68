/*
 * Runs a Kafka consumer that subscribes to one configured topic, turns each JSON payload into a
 * Message and passes it to the OnNewMessage callback. StartAsync runs the blocking consume loop,
 * which builds the client on first use unless one was injected through the second constructor.
 * Offsets are stored by hand after each handled message and committed by the client's auto-commit,
 * so a message counts as consumed once its handler has run, even if the handler threw. Each
 * successfully handled message also emits a size metric tagged with its correlation fields. The
 * shared extension copies broker, security and identity settings onto the client configuration.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.MessageAccessInfra.Abstractions;
using Peldera.MessageAccessInfra.Configuration;
using Confluent.Kafka;
using Peldera.Logging.Abstractions;
using Peldera.Logging.Metrics;
using Peldera.Logging.Metrics.Extensions;
using Newtonsoft.Json;
using Serilog.Context;

namespace Peldera.MessageAccessInfra.Core
{
    public sealed class KafkaMessageConsumer : IMessageConsumer, IDisposable
    {
        public KafkaMessageConsumer(IKafkaConnectionConfiguration kafkaConnectionConfiguration, IMessageConsumerConfiguration configuration, IExtendedLogger logger)
        {
            Ensure.NotNull(nameof(configuration), configuration);
            Ensure.NotNullOrWhitespace(nameof(IKafkaConnectionConfiguration.KafkaBootstrapServers), kafkaConnectionConfiguration.KafkaBootstrapServers);
            Ensure.NotNullOrWhitespace(nameof(IMessageConsumerConfiguration.SourceTopic), configuration.SourceTopic);

            _logger = logger;

            // Earliest makes a group with no committed offset read from the start of the topic.
            // Auto-commit combined with manual offset storage means only offsets passed to
            // StoreOffset get committed.
            _consumerConfig = new ConsumerConfig
            {
                GroupId = configuration.ConsumingGroup,
                MaxPollIntervalMs = configuration.MaxPollInterval,
                AutoOffsetReset = AutoOffsetReset.Earliest,
                EnableAutoCommit = true,
                EnableAutoOffsetStore = false
            };

            _consumerConfig.Configure(kafkaConnectionConfiguration);

            Topic = configuration.SourceTopic;

            _logger.Debug("KafkaMessageConsumer Connecting to " + kafkaConnectionConfiguration.KafkaBootstrapServers);
        }

        /// <summary>
        /// Same setup as the first constructor, but takes a ready consumer, which
        /// ConsumeMessagesAsync then uses instead of building one.
        /// </summary>
        public KafkaMessageConsumer(IKafkaConnectionConfiguration kafkaConnectionConfiguration, IMessageConsumerConfiguration configuration, IExtendedLogger logger, IConsumer<Null, string> consumer)
        {
            Ensure.NotNull(nameof(configuration), configuration);
            Ensure.NotNullOrWhitespace(nameof(IKafkaConnectionConfiguration.KafkaBootstrapServers), kafkaConnectionConfiguration.KafkaBootstrapServers);
            Ensure.NotNullOrWhitespace(nameof(IMessageConsumerConfiguration.SourceTopic), configuration.SourceTopic);

            _logger = logger;

            _consumerConfig = new ConsumerConfig
            {
                GroupId = configuration.ConsumingGroup,
                MaxPollIntervalMs = configuration.MaxPollInterval,
                AutoOffsetReset = AutoOffsetReset.Earliest,
                EnableAutoCommit = true,
                EnableAutoOffsetStore = false
            };

            _consumerConfig.Configure(kafkaConnectionConfiguration);

            _consumer = consumer;

            Topic = configuration.SourceTopic;

            _logger.Debug("KafkaMessageConsumer Connecting to " + kafkaConnectionConfiguration.KafkaBootstrapServers);
        }

        public string Topic { get; set; }
        public async Task StartAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            await Peldera.Infra.TaskExtensions.Run(async () =>
                                {
                                    await ConsumeMessagesAsync(cancellationToken);

                                    // Reached only once ConsumeMessagesAsync returns, which
                                    // happens after its loop ends or after it has logged a
                                    // failure.
                                    await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
                                }, null);
        }

        public Action<Message>? OnNewMessage { get; set; }

        /// <summary>
        /// Synchronous despite returning a Task: it blocks in the loop until cancellation and
        /// returns a completed task afterwards.
        /// </summary>
        private Task ConsumeMessagesAsync(CancellationToken cancellationToken)
        {
            try
            {
                if(_consumer == null)
                    _consumer = new ConsumerBuilder<Null, string>(_consumerConfig)
                                .SetErrorHandler(ErrorHandler)
                                .Build();

                _logger.Info("KafkaMessageConsumer::ConsumeMessagesAsync Connected To Kafka!");
                _logger.Debug($"{nameof(KafkaMessageConsumer)}::{nameof(ConsumeMessagesAsync)} Connecting to topic {Topic}!");

                _consumer.Subscribe(Topic);

                while(!cancellationToken.IsCancellationRequested)
                {
                    // Consume blocks until a message arrives or the token is cancelled.
                    // Cancellation surfaces as an exception that lands in the outer catch.
                    var consumeResult = _consumer.Consume(cancellationToken);
                    if(consumeResult != null)
                    {
                        try
                        {
                            var message = JsonConvert.DeserializeObject<Message>(consumeResult.Message.Value);
                            // Messages without correlation get a fresh id so that logging and
                            // metrics always have one. A payload that deserializes to null throws
                            // at this check and ends in the warning path.
                            if(message.CorrelationInfo == null)
                                message.CorrelationInfo = new CorrelationInfo(Guid.NewGuid());
                            
                            using(LogContext.PushProperty("CorrelationId", message.CorrelationInfo?.CorrelationId))
                            {
                                try
                                {
                                    OnNewMessage?.Invoke(message);
                                    // Emitted only if the handler returned without throwing. The
                                    // byte value counts two bytes per UTF-16 character, so a
                                    // 500-character payload reports 1000.
                                    _logger.BuildMetric("KafkaMessageConsumerMessageSize")
                                        .WithDimension("topic", Topic)
                                        .WithDimension("CorrelationId", message.CorrelationInfo?.CorrelationId.ToString())
                                        .WithDimension("SentFrom", message.CorrelationInfo?.SentFrom)
                                        .WithDimension("CreatedAt", message.CorrelationInfo?.CreatedAt.ToString("g"))
                                        .WithBytesValue(Convert.ToDouble(consumeResult.Message.Value.Length * 2))
                                        .Send();
                                }
                                catch(Exception ex)
                                {
                                    _logger.Error("Error occurred when handling message", ex, new { message = consumeResult.Message?.Value });
                                }
                                finally
                                {
                                    // Runs whether or not the handler threw, so the committed
                                    // position moves past a message whose handler failed.
                                    _consumer.StoreOffset(consumeResult);
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            // When deserialization fails, StoreOffset is skipped for that message.
                            _logger.Warning($"Failed reading message {consumeResult}", ex);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                _logger.Error("Error occurred when connecting to Kafka", ex);
            }

            return Task.FromResult(0);
        }

        /// <summary>
        /// Only logs the client error; it neither stops the loop nor rethrows.
        /// </summary>
        private void ErrorHandler(IConsumer<Null, string> consumer, Error error)
        {
            _logger.Error(
                $"Error in kafka: {error.Reason} | {error.Code} | " +
                $"IsBrokerError:{error.IsBrokerError} | " +
                $"IsFatal:{error.IsFatal}");
        }

        public void Dispose()
        {
            // Close leaves the consumer group before Dispose frees the client. Both are skipped
            // when no consumer was built or injected.
            _consumer?.Close();
            _consumer?.Dispose();
        }

        private readonly ConsumerConfig _consumerConfig;
        private readonly IExtendedLogger _logger;
        private IConsumer<Null, string>? _consumer;
    }

    internal static class KafkaClientConfigExtensions
    {
        public static void Configure(this ClientConfig clientConfig, IKafkaConnectionConfiguration configuration)
        {
            Ensure.NotNull(nameof(configuration), configuration);

            clientConfig.BootstrapServers = configuration.KafkaBootstrapServers;

            // Enum.Parse is case-sensitive and throws on names that are not SecurityProtocol
            // members; a null setting leaves the client default in place.
            if(configuration.KafkaSecurityProtocol is not null)
                clientConfig.SecurityProtocol = Enum.Parse<SecurityProtocol>(configuration.KafkaSecurityProtocol);
            
            if(configuration.KafkaSaslMechanism is not null)
                clientConfig.SaslMechanism = Enum.Parse<SaslMechanism>(configuration.KafkaSaslMechanism);
            
            // These are copied even when null, unlike the two enum settings above.
            clientConfig.SaslUsername = configuration.KafkaSaslUsername;
            clientConfig.SaslPassword = configuration.KafkaSaslPassword;
            clientConfig.ClientId = configuration.ClientId;

        }
    }
}

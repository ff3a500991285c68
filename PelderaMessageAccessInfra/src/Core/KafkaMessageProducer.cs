/*
 * Publishes Message objects to Kafka as JSON strings with no key. Both SendMessageAsync overloads
 * route into ProcessMessageAsync, which fills in correlation data, records a size metric and
 * produces the record while holding the lock it shares with ConnectToKafka, so sends run one at a
 * time and never overlap a producer rebuild. A produce failure other than an oversize message
 * rebuilds the producer and resends once with isResend set; an oversize message is logged and
 * dropped without an exception reaching the caller.
 */
using Confluent.Kafka;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics.Extensions;
using Peldera.MessageAccessInfra.Abstractions;
using Peldera.MessageAccessInfra.Configuration;
using Newtonsoft.Json;
using Serilog.Context;

namespace Peldera.MessageAccessInfra.Core
{
    public sealed class KafkaMessageProducer : IMessageProducer
    {
        private readonly IMessageProducerConfiguration _configuration;
        private readonly IExtendedLogger _logger;
        /// <summary>
        /// Nullable because ConnectToKafka disposes and replaces it; both constructors leave it
        /// set, which the null-forgiving use in ProcessMessageAsync relies on.
        /// </summary>
        private         IProducer<Null, string>?       _producer;
        /// <summary>
        /// Kept after construction so every reconnect builds the new producer from the same
        /// settings, also when the producer was injected.
        /// </summary>
        private readonly ProducerConfig                _producerConfig;
        private readonly object                        _lockObject;

        public ICorrelationManager CorrelationManager { get; }

        /// <summary>
        /// Builds its own producer at once; the guard calls cover only the two configuration
        /// objects and the bootstrap servers, while the logger and correlation manager are stored
        /// as given.
        /// </summary>
        public KafkaMessageProducer(IKafkaConnectionConfiguration      kafkaConnectionConfiguration,
                                    IMessageProducerConfiguration configuration,
                                    IExtendedLogger                    logger,
                                    ICorrelationManager                correlationManager)
        {
            Ensure.NotNull(nameof(kafkaConnectionConfiguration), kafkaConnectionConfiguration);
            Ensure.NotNull(nameof(configuration), configuration);
            Ensure.NotNullOrWhitespace("KafkaBootstrapServers", kafkaConnectionConfiguration.KafkaBootstrapServers);
            _configuration = configuration;
            _logger        = logger;
            CorrelationManager = correlationManager;
            _lockObject    = new();
            // Acks.All makes a send complete only once all in-sync replicas have the record; the
            // retry values come from the producer configuration, 100 and 2 by default.
            _producerConfig = new()
                  {
                      Acks = Acks.All,
                      RetryBackoffMs = configuration.RetryBackOffMs,
                      MessageSendMaxRetries = configuration.MessageSendMaxRetries
                  };
            _producerConfig.Configure(kafkaConnectionConfiguration);
            ConnectToKafka();
        }

        /// <summary>
        /// Uses the given producer instead of connecting, yet still builds the config, so a produce
        /// failure makes ConnectToKafka dispose the injected producer and build one from
        /// configuration.
        /// </summary>
        public KafkaMessageProducer(IKafkaConnectionConfiguration kafkaConnectionConfiguration,
                                    IMessageProducerConfiguration configuration,
                                    IProducer<Null,string>             producer,
                                    IExtendedLogger                    logger,
                                    ICorrelationManager                correlationManager)
        {
            Ensure.NotNull(nameof(kafkaConnectionConfiguration), kafkaConnectionConfiguration);
            Ensure.NotNull(nameof(configuration), configuration);
            Ensure.NotNullOrWhitespace("KafkaBootstrapServers", kafkaConnectionConfiguration.KafkaBootstrapServers);
            _configuration = configuration;
            _logger        = logger;
            CorrelationManager = correlationManager;
            _lockObject    = new();
            _producerConfig = new()
            {
                Acks                  = Acks.All,
                RetryBackoffMs        = configuration.RetryBackOffMs,
                MessageSendMaxRetries = configuration.MessageSendMaxRetries
            };
            _producerConfig.Configure(kafkaConnectionConfiguration);
            _producer = producer;
        }

        /// <summary>
        /// Builds a new producer under the same lock used by sends, so a send never sees a
        /// half-replaced instance; the old producer is disposed first.
        /// </summary>
        private void ConnectToKafka()
        {
            lock (_lockObject)
            {
                _producer?.Dispose();
                _producer = new ProducerBuilder<Null, string>(_producerConfig).Build();
            }
        }

        public async Task SendMessageAsync(string           topic,
                                    Message          message,
                                    CancellationToken cancellationToken = default)
        {
            await ProcessMessageAsync(topic, message, cancellationToken);
        }

        /// <summary>
        /// Uses DestinationTopic from configuration, which fails the topic guard in
        /// ProcessMessageAsync while it is null or blank.
        /// </summary>
        public async Task SendMessageAsync(Message          message,
                                    CancellationToken cancellationToken = default)
        {
            await ProcessMessageAsync(_configuration.DestinationTopic, message, cancellationToken);
        }

        private async Task ProcessMessageAsync(string           topic,
                                               Message          message,
                                               CancellationToken cancellationToken = default,
                                               bool             isResend = false)
        {
            Ensure.NotNullOrWhitespace(nameof(topic), topic);
            Ensure.NotNull(nameof(message), message);
            // Read before a missing correlation is filled in, so a message sent without one
            // reports an empty SentFrom in the metric and error log.
            var sentFrom = message.CorrelationInfo?.SentFrom ?? string.Empty;
            // Fills in a correlation only when the message has none; SetServiceName's result is
            // then written back, and on a resend both steps run again on the already-set
            // correlation.
            message.CorrelationInfo ??= CorrelationManager.GetCorrelation();
            message.CorrelationInfo =  CorrelationManager.SetServiceName(message.CorrelationInfo);
            // Serialized after the correlation is set so the JSON carries it; the size estimate
            // below comes from this same string.
            var serialized = JsonConvert.SerializeObject(message);
            // Length times two approximates UTF-16 bytes, e.g. 500 chars gives 1000.
            var messageSizeInBytes = Convert.ToDouble(serialized.Length * 2);
            using var _ = LogContext.PushProperty("CorrelationId", message.CorrelationInfo?.CorrelationId ?? Guid.Empty);

            try
            {
                lock (_lockObject)
                {
                    // The metric is sent before producing, so failed sends are counted too and a
                    // resent message is counted once per attempt.
                    _logger.BuildMetric("KafkaMessageProducerMessageSize")
                           .WithDimension("topic", topic)
                           .WithDimension("CorrelationId",
                                          message.CorrelationInfo?.CorrelationId.ToString())
                           .WithDimension("CreatedAt",
                                          message.CorrelationInfo?.CreatedAt.ToString("g"))
                           .WithDimension("SentFrom", sentFrom)
                           .WithBytesValue(messageSizeInBytes)
                           .Send();
                    // await is not allowed inside a lock, so the produce task is waited on through
                    // Await; each send therefore holds the lock until the produce completes,
                    // blocking other sends.
                    _producer!.ProduceAsync(topic,
                                            new Message<Null, string>
                                            {
                                                Value = serialized
                                            },
                                            cancellationToken)
                              .Await();
                }
            }
            catch (ProduceException<Null, string> e) when (e.Error == ErrorCode.MsgSizeTooLarge)
            {
                // Catch filters are tested in order, so an oversize error is logged and swallowed
                // even on a resend, and the caller sees the send as completed.
                _logger.Error("Message is too large, the message will not be resend.",
                              e,
                              new
                              {
                                  MessageSize = messageSizeInBytes,
                                  Topic       = topic,
                                  CorrelationId = message.CorrelationInfo?.CorrelationId.ToString(),
                                  SentFrom = sentFrom
                              });
            }
            catch (ProduceException<Null, string> e) when (!isResend)
            {
                // Other produce errors rebuild the producer and resend once; a second failure is
                // thrown to the caller.
                _logger.Error("Unhandled exception while sending message.",
                              e,
                              null);
                // Runs after the send lock has been released; ConnectToKafka takes the lock again
                // to swap the producer.
                ConnectToKafka();
                _logger.Info("Reconnected to Kafka, resending message");
                // isResend true disables this catch on the next pass, so the recursion goes at
                // most one level deep.
                await ProcessMessageAsync(topic, message, cancellationToken, isResend: true);
            }
            catch (Exception e)
            {
                // Any other exception, including cancellation, is logged and thrown to the caller.
                _logger.Error("Unhandled exception while sending message.",
                              e,
                              null);
                throw;
            }
        }
        /// <summary>
        /// Disposes whichever producer is current, including one passed to the constructor.
        /// </summary>
        public void Dispose()
        {
            _producer?.Dispose();
        }
    }
}

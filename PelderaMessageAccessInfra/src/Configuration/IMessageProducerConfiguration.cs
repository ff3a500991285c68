/*
 * Producer settings: the default destination topic, and the retry backoff and retry count that
 * KafkaMessageProducer copies into its Kafka producer config.
 */
using Peldera.Infra;

namespace Peldera.MessageAccessInfra.Configuration;

public interface IMessageProducerConfiguration : IMessageConfiguration
{
    [ConfigurationOptions(DefaultValue = "NONE", AllowDefault = true)]
    public string DestinationTopic { get; set; }

    [ConfigurationOptions(DefaultValue = 100, AllowDefault = true)]
    public int RetryBackOffMs { get; set; }

    [ConfigurationOptions(DefaultValue = 2, AllowDefault = true)]
    public int MessageSendMaxRetries { get; set; }
}

/*
 * Kafka connection settings read through configuration attributes; only the bootstrap servers are
 * marked as not allowing a default, and KafkaMessageProducer also rejects them when null or blank.
 * ClientId is read under the alias SERVICENAME.
 */
using Peldera.Infra;

namespace Peldera.MessageAccessInfra.Configuration;

public interface IKafkaConnectionConfiguration
{
    [ConfigurationOptions(AllowDefault = false)]
    public string KafkaBootstrapServers { get; }

    [ConfigurationOptions(AllowDefault = true)]
    public string KafkaSecurityProtocol { get; }

    [ConfigurationOptions(AllowDefault = true)]
    public string KafkaSaslMechanism { get; }

    [ConfigurationOptions(AllowDefault = true)]
    public string KafkaSaslUsername { get; }

    [ConfigurationOptions(AllowDefault = true)]
    public string KafkaSaslPassword { get; }
    
    [ConfigurationOptions(Alias = "SERVICENAME", AllowDefault = true)]
    public string ClientId { get; }
}

/*
 * Plain producer settings; DestinationTopic starts null, so sends without an explicit topic fail
 * the producer's topic guard until it is set.
 */
namespace Peldera.MessageAccessInfra.Configuration;
public sealed class MessageProducerConfiguration : IMessageProducerConfiguration
{
    public string DestinationTopic { get; set; } = null!;

    public int RetryBackOffMs { get; set; } = 100;

    public int MessageSendMaxRetries { get; set; } = 2;

    public string ServiceName { get; set; } = "LocalService";

}

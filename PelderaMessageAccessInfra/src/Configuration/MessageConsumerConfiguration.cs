/*
 * Plain consumer settings object; the topic and group start null rather than the NONE declared on
 * the interface, while the other defaults match it.
 */
namespace Peldera.MessageAccessInfra.Configuration;

public sealed class MessageConsumerConfiguration : IMessageConsumerConfiguration
{
    public string SourceTopic { get; set; } = null!;

    public string ConsumingGroup { get; set; } = null!;

    public int MaxPollInterval { get; set; } = 300000;

    public string ServiceName { get; set; } = "LocalService";
}

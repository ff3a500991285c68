/*
 * Consumer settings: source topic and consumer group, both defaulting to NONE, plus a poll
 * interval defaulting to 300000, on top of the service name.
 */
using Peldera.Infra;

namespace Peldera.MessageAccessInfra.Configuration;

public interface IMessageConsumerConfiguration : IMessageConfiguration
{
    [ConfigurationOptions(DefaultValue = "NONE", AllowDefault = true)]
    public string SourceTopic { get; set; }

    [ConfigurationOptions(DefaultValue = "NONE", AllowDefault = true)]
    public string ConsumingGroup { get; set; }

    [ConfigurationOptions(DefaultValue = 300000, AllowDefault = true)]
    public int MaxPollInterval { get; set; }
}

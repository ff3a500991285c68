/*
 * Base setting shared by consumer and producer configuration: the service name, defaulting to
 * LocalService.
 */
using Peldera.Infra;

namespace Peldera.MessageAccessInfra.Configuration;

public interface IMessageConfiguration
{
    [ConfigurationOptions(DefaultValue = "LocalService", AllowDefault = true)]
    public string ServiceName { get; set; }
}

using Peldera.Infra;

namespace Peldera.Distributed.Redis.Configuration
{
    /// <summary>
    /// How consumer workers read their streams, loaded from environment variables.
    /// </summary>
    public interface IRedisStreamsConfiguration
    {
        [ConfigurationOptions(DefaultValue = 10)]
        int RedisStreamsReadBatchSize { get; }

        /// <summary>
        /// The pause after a read that found no new entries.
        /// </summary>
        [ConfigurationOptions(DefaultValue = 100)]
        int RedisStreamsPollIntervalInMs { get; }
    }
}

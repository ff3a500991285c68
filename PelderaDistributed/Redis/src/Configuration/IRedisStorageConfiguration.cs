using Peldera.Infra;

namespace Peldera.Distributed.Redis.Configuration
{
    /// <summary>
    /// The bucket of the "Distributed" storage client, loaded from environment variables.
    /// </summary>
    public interface IRedisStorageConfiguration
    {
        [ConfigurationOptions(DefaultValue = "distributed")]
        string BucketName { get; }
    }
}

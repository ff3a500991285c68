/*
 * Settings of the S3 cache, each read from the environment; the folder defaults to "cache" and the
 * lifetime to one day.
 */
using Peldera.Infra;

namespace Peldera.Collectors.Storage.Abstractions
{
    public interface IS3CacheConfiguration
    {
        /// <summary>
        /// Required: loading fails unless this name or its alias is set.
        /// </summary>
        [ConfigurationOptions(Alias = "S3_CACHE_BUCKET")]
        string CollectorStorageBucket { get; set; }

        [ConfigurationOptions(Alias = "S3_CACHE_FOLDER", DefaultValue = "cache")]
        string S3CacheFolder { get; set; }

        [ConfigurationOptions(Alias = "S3_CACHE_SERVICE_NAME")]
        string ServiceName { get; set; }

        /// <summary>
        /// Days before a cached item expires.
        /// </summary>
        [ConfigurationOptions(Alias = "S3_CACHE_TTL", DefaultValue = 1)]
        int S3CacheTtl { get; set; }
    }
}

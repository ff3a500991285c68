/*
 * Cache connection settings, each read from the environment variable of its property's name,
 * ignoring case, since none has an Alias. Every property either allows its type's default or has a
 * DefaultValue, so no unset variable makes loading fail. The connection settings mirror
 * IRedisConfiguration's with a Cache prefix, and RedisCacheDatabaseProvider passes them in the
 * same order to RedisConnectionFactory.
 */
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Peldera.Distributed.Redis.Configuration;
using Peldera.Infra;

namespace Peldera.Distributed.Cache.Redis.Configuration
{
    /// <summary>
    /// The Redis server that the cache uses, loaded from environment variables; with
    /// RedisCacheUseStreamsConfiguration the connection settings are taken from IRedisConfiguration instead.
    /// </summary>
    public interface IRedisCacheConfiguration
    {
        [ConfigurationOptions(AllowDefault = true)]
        bool RedisCacheUseStreamsConfiguration { get; }

        [ConfigurationOptions(AllowDefault = true)]
        string ServiceName { get; }

        /// <summary>
        /// Unset gives 0.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true)]
        long MaximumAllowedExpirationTimeInMs { get; }

        /// <summary>
        /// Comma-separated host:port endpoints.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true)]
        string RedisCacheAddresses { get; }

        [ConfigurationOptions(AllowDefault = true)]
        string RedisCacheUser { get; }

        [ConfigurationOptions(AllowDefault = true)]
        string RedisCachePassword { get; }

        [ConfigurationOptions(AllowDefault = true)]
        bool RedisCacheAbortOnConnectFail { get; }

        [ConfigurationOptions(DefaultValue = 5000)]
        int RedisCacheConnectTimeout { get; }

        [ConfigurationOptions(DefaultValue = 5000)]
        int RedisCacheCommandsTimeout { get; }

        [ConfigurationOptions(AllowDefault = true)]
        bool RedisCacheSslEnabled { get; }

        [ConfigurationOptions(AllowDefault = true)]
        bool RedisCacheDebugSslIssues { get; }

        /// <summary>
        /// When true, the connection accepts any server certificate.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true)]
        bool RedisCacheSslSkipValidation { get; }

        [ConfigurationOptions(AllowDefault = true)]
        string RedisCacheSslHost { get; }

        [ConfigurationOptions(AllowDefault = true)]
        string RedisCacheSslCertificate { get; }

        [ConfigurationOptions(AllowDefault = true)]
        string RedisCacheSslLocalCertificate { get; }

        /// <summary>
        /// Null when unset, which leaves the library's protocol choice untouched.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true)]
        SslProtocols? RedisCacheEnabledSslProtocols { get; }

        /// <summary>
        /// Any mode other than NoCheck turns revocation checking on; Online and Offline are not
        /// told apart.
        /// </summary>
        [ConfigurationOptions(DefaultValue = "NoCheck")]
        X509RevocationMode RedisCacheCertificateRevocationCheckMode { get; }

        [ConfigurationOptions(DefaultValue = 5000)]
        int RedisCacheConnectionRetryTimeInMs { get; }

        /// <summary>
        /// The text "Linear" is parsed by the enum's converter, case as written.
        /// </summary>
        [ConfigurationOptions(DefaultValue = "Linear")]
        RedisRetryPolicyType RedisCacheConnectionRetryPolicyType { get; }

        /// <summary>
        /// The defaults 3 and 100 match the initializers in RedisCacheConfiguration.
        /// </summary>
        [ConfigurationOptions(DefaultValue = 3)]
        int RedisCommandNumberOfRetries { get; }

        [ConfigurationOptions(DefaultValue = 100)]
        int RedisCommandMinRetryInterval { get; }
    }
}

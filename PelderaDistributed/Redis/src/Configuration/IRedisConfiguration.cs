/*
 * Streams connection settings, read from the environment variable of each property's name,
 * ignoring case; RedisDatabaseProvider passes them unchanged to RedisConnectionFactory.
 * RedisAddresses is the only one with neither a default nor AllowDefault, so loading fails when it
 * is unset.
 */
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Peldera.Infra;

namespace Peldera.Distributed.Redis.Configuration
{
    /// <summary>
    /// The Redis server that streams use, loaded from environment variables.
    /// </summary>
    public interface IRedisConfiguration
    {
        /// <summary>
        /// Comma-separated host:port endpoints.
        /// </summary>
        string RedisAddresses { get; }

        [ConfigurationOptions(AllowDefault = true)]
        string RedisUser { get; }

        [ConfigurationOptions(AllowDefault = true)]
        string RedisPassword { get; }

        /// <summary>
        /// When false, the library's Connect returns even if no server answers and keeps trying in
        /// the background.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true)]
        bool RedisAbortOnConnectFail { get; }

        [ConfigurationOptions(DefaultValue = 5000)]
        int RedisConnectTimeout { get; }

        /// <summary>
        /// Used for both synchronous and asynchronous command timeouts, in milliseconds.
        /// </summary>
        [ConfigurationOptions(DefaultValue = 5000)]
        int RedisCommandsTimeout { get; }

        [ConfigurationOptions(AllowDefault = true)]
        bool RedisSslEnabled { get; }

        [ConfigurationOptions(AllowDefault = true)]
        bool RedisDebugSslIssues { get; }

        [ConfigurationOptions(AllowDefault = true)]
        bool RedisSslSkipValidation { get; }

        [ConfigurationOptions(AllowDefault = true)]
        string RedisSslHost { get; }

        /// <summary>
        /// Path of the CA certificate the server's certificate must chain to.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true)]
        string RedisSslCertificate { get; }

        /// <summary>
        /// Path of the client's PFX certificate.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true)]
        string RedisSslLocalCertificate { get; }

        /// <summary>
        /// Null leaves the protocol choice to the library; the factory sets it only when a value is
        /// given.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true)]
        SslProtocols? RedisEnabledSslProtocols { get; }

        /// <summary>
        /// Online and Offline both just turn revocation checking on; only NoCheck turns it off.
        /// </summary>
        [ConfigurationOptions(DefaultValue = "NoCheck")]
        X509RevocationMode RedisCertificateRevocationCheckMode { get; }

        /// <summary>
        /// The base delay of the reconnect policy, in milliseconds.
        /// </summary>
        [ConfigurationOptions(DefaultValue = 5000)]
        int RedisConnectionRetryTimeInMs { get; }

        [ConfigurationOptions(DefaultValue = "Linear")]
        RedisRetryPolicyType RedisConnectionRetryPolicyType { get; }
    }
}

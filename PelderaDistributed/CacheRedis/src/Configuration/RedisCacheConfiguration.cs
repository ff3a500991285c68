/*
 * Mutable implementation of IRedisCacheConfiguration; the interface's DefaultValue attributes are
 * read only by ConfigurationProvider, so an instance made with new holds language defaults except
 * where initialized.
 */
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Peldera.Distributed.Redis.Configuration;

namespace Peldera.Distributed.Cache.Redis.Configuration
{
    /// <summary>
    /// The cache settings as DistributedRegistrar settles them.
    /// </summary>
    public class RedisCacheConfiguration : IRedisCacheConfiguration
    {
        public bool RedisCacheUseStreamsConfiguration { get; set; }
        public string ServiceName { get; set; }
        public long MaximumAllowedExpirationTimeInMs { get; set; }
        public string RedisCacheAddresses { get; set; }
        public string RedisCacheUser { get; set; }
        public string RedisCachePassword { get; set; }
        public bool RedisCacheAbortOnConnectFail { get; set; }
        /// <summary>
        /// A new instance has 0 here and in the commands and retry times, where loading gives 5000.
        /// </summary>
        public int RedisCacheConnectTimeout { get; set; }
        public int RedisCacheCommandsTimeout { get; set; }
        public bool RedisCacheSslEnabled { get; set; }
        public bool RedisCacheDebugSslIssues { get; set; }
        public bool RedisCacheSslSkipValidation { get; set; }
        public string RedisCacheSslHost { get; set; }
        public string RedisCacheSslCertificate { get; set; }
        public string RedisCacheSslLocalCertificate { get; set; }
        public SslProtocols? RedisCacheEnabledSslProtocols { get; set; }
        /// <summary>
        /// The enum defaults match the loaded ones: 0 is NoCheck here and Linear below.
        /// </summary>
        public X509RevocationMode RedisCacheCertificateRevocationCheckMode { get; set; }
        public int RedisCacheConnectionRetryTimeInMs { get; set; }
        public RedisRetryPolicyType RedisCacheConnectionRetryPolicyType { get; set; }
        /// <summary>
        /// Initialized to the same 3 and 100 that loading gives by default.
        /// </summary>
        public int RedisCommandNumberOfRetries { get; set; } = 3;
        public int RedisCommandMinRetryInterval { get; set; } = 100;
    }
}

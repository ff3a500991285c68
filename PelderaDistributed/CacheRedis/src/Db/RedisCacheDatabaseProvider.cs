/*
 * Connects to Redis with the cache settings only when ConnectionMultiplexer is first read, then
 * keeps that one connection; disposing closes it only if it was ever made.
 * RedisCacheUseStreamsConfiguration is not read here, so the settings passed in must already hold
 * the values to use.
 */
using Peldera.Distributed.Cache.Redis.Configuration;
using Peldera.Distributed.Redis.Db;
using StackExchange.Redis;

namespace Peldera.Distributed.Cache.Redis.Db
{
    /// <summary>
    /// The cache's Redis connection, made on first use.
    /// </summary>
    public class RedisCacheDatabaseProvider : IRedisCacheDatabaseProvider, IDisposable
    {
        private readonly Lazy<IConnectionMultiplexer> _connectionMultiplexer;

        public RedisCacheDatabaseProvider(IRedisCacheConfiguration configuration)
        {
            // Lazy's default mode runs the factory once even under concurrent reads; if Connect
            // throws, the exception is cached and every later read rethrows it, so this provider
            // makes no second attempt.
            _connectionMultiplexer = new Lazy<IConnectionMultiplexer>(() => RedisConnectionFactory.Connect(
                configuration.RedisCacheAddresses,
                configuration.RedisCacheUser,
                configuration.RedisCachePassword,
                configuration.RedisCacheAbortOnConnectFail,
                configuration.RedisCacheConnectTimeout,
                configuration.RedisCacheCommandsTimeout,
                configuration.RedisCacheSslEnabled,
                configuration.RedisCacheDebugSslIssues,
                configuration.RedisCacheSslSkipValidation,
                configuration.RedisCacheSslHost,
                configuration.RedisCacheSslCertificate,
                configuration.RedisCacheSslLocalCertificate,
                configuration.RedisCacheEnabledSslProtocols,
                configuration.RedisCacheCertificateRevocationCheckMode,
                configuration.RedisCacheConnectionRetryTimeInMs,
                configuration.RedisCacheConnectionRetryPolicyType));
        }

        public IConnectionMultiplexer ConnectionMultiplexer => _connectionMultiplexer.Value;

        public void Dispose()
        {
            // Checking IsValueCreated avoids opening a connection just to close it.
            if (_connectionMultiplexer.IsValueCreated)
            {
                _connectionMultiplexer.Value.Dispose();
            }
        }
    }
}

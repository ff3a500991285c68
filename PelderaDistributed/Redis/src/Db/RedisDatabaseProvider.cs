/*
 * Mirrors RedisCacheDatabaseProvider but reads IRedisConfiguration, so the streams and the cache
 * hold two separate connections even when they point at the same server.
 */
using Peldera.Distributed.Redis.Configuration;
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.Db
{
    /// <summary>
    /// The streams' Redis connection, made on first use.
    /// </summary>
    public class RedisDatabaseProvider : IRedisDatabaseProvider, IDisposable
    {
        private readonly Lazy<IConnectionMultiplexer> _connectionMultiplexer;

        public RedisDatabaseProvider(IRedisConfiguration configuration)
        {
            // Connect runs on the first read of ConnectionMultiplexer, by whichever thread gets
            // there; the others wait, and a throw is kept and rethrown on each later read.
            _connectionMultiplexer = new Lazy<IConnectionMultiplexer>(() => RedisConnectionFactory.Connect(
                configuration.RedisAddresses,
                configuration.RedisUser,
                configuration.RedisPassword,
                configuration.RedisAbortOnConnectFail,
                configuration.RedisConnectTimeout,
                configuration.RedisCommandsTimeout,
                configuration.RedisSslEnabled,
                configuration.RedisDebugSslIssues,
                configuration.RedisSslSkipValidation,
                configuration.RedisSslHost,
                configuration.RedisSslCertificate,
                configuration.RedisSslLocalCertificate,
                configuration.RedisEnabledSslProtocols,
                configuration.RedisCertificateRevocationCheckMode,
                configuration.RedisConnectionRetryTimeInMs,
                configuration.RedisConnectionRetryPolicyType));
        }

        public IConnectionMultiplexer ConnectionMultiplexer => _connectionMultiplexer.Value;

        public void Dispose()
        {
            // A Dispose before any read makes no connection and has nothing to close; the
            // multiplexer is owned here, so callers leave its disposal to this provider.
            if (_connectionMultiplexer.IsValueCreated)
            {
                _connectionMultiplexer.Value.Dispose();
            }
        }
    }
}

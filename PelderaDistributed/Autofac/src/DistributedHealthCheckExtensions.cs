/*
 * Adds two Redis health checks, named Redis and RedisCache, that take their connections from the
 * registered Redis database providers.
 */
using Peldera.Distributed.Cache.Redis.Db;
using Peldera.Distributed.Redis.Db;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Peldera.Distributed.Autofac
{
    public static class DistributedHealthCheckExtensions
    {
        /// <summary>
        /// Both failure statuses default to Degraded, so an unreachable Redis lowers the reported
        /// health without marking the service Unhealthy.
        /// </summary>
        public static IHealthChecksBuilder AddDistributedHealthChecks(this IHealthChecksBuilder builder, HealthStatus redisFailureStatus = HealthStatus.Degraded, HealthStatus redisCacheFailureStatus = HealthStatus.Degraded)
        {
            return builder
                .AddRedis(sp =>
                {
                    var databaseProvider = sp.GetService<IRedisDatabaseProvider>();
                    // A missing provider shows up as an exception that names the unregistered
                    // interface, not as a null connection.
                    return databaseProvider?.ConnectionMultiplexer ?? throw new Exception("IRedisDatabaseProvider is not registered");
                },
                name: "Redis",
                failureStatus: redisFailureStatus)
                .AddRedis(sp =>
                {
                    var databaseProvider = sp.GetService<IRedisCacheDatabaseProvider>();
                    return databaseProvider?.ConnectionMultiplexer ?? throw new Exception("IRedisCacheDatabaseProvider is not registered");
                },
                name: "RedisCache",
                failureStatus: redisCacheFailureStatus);
        }
    }
}

/*
 * Registers the distributed infrastructure. Every type in the cache, Redis and queue assemblies
 * becomes a singleton under its interfaces, open generic classes are registered separately, and
 * the Redis and Redis cache settings are loaded from environment variables. The cache settings are
 * rebuilt into a RedisCacheConfiguration that either reuses the main Redis connection settings or
 * keeps its own. That instance is registered last, so it is the one resolved.
 */
using Autofac;
using Peldera.Distributed.Cache.Redis.Configuration;
using Peldera.Distributed.Redis.Configuration;
using Peldera.Distributed.Queue;
using Peldera.Infra;
using Autofac.Extensions.DependencyInjection;
using System.Reflection;

namespace Peldera.Distributed.Autofac
{
    public class DistributedRegistrar : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // These are the assemblies holding the Redis cache, Redis and queue types; both the
            // scan and the generic pass use this same list.
            var distributedAssemblies = new Assembly[]
            {
                typeof(IRedisCacheConfiguration).Assembly,
                typeof(IRedisConfiguration).Assembly,
                typeof(IDistributedPublisher).Assembly
            };

            // RegisterAssemblyTypes skips open generic classes, which is why RegisterGenericTypes
            // runs afterwards.
            builder.RegisterAssemblyTypes(distributedAssemblies).AsImplementedInterfaces().SingleInstance();
            // Populating with no descriptors still adds Autofac's IServiceProvider and
            // IServiceScopeFactory adapters, so components can depend on them.
            builder.Populate(Array.Empty<Microsoft.Extensions.DependencyInjection.ServiceDescriptor>());
            RegisterGenericTypes(builder, distributedAssemblies);

            // The settings are loaded once while the module loads; later changes to the
            // environment variables are not seen.
            var redisConfiguration = ConfigurationProvider.LoadFromEnvironmentVariables<IRedisConfiguration>();
            // It is registered after the scan, so Autofac returns this instance over any scanned
            // IRedisConfiguration implementation when one is resolved.
            builder.RegisterInstance(redisConfiguration).As<IRedisConfiguration>().SingleInstance();
            builder.RegisterConfiguration<IRedisStreamsConfiguration>();

            var redisCacheConfiguration = ConfigurationProvider.LoadFromEnvironmentVariables<IRedisCacheConfiguration>();
            // When RedisCacheUseStreamsConfiguration is true, only ServiceName and
            // MaximumAllowedExpirationTimeInMs come from the cache settings. Every connection, SSL
            // and retry setting is then copied from the main Redis settings, so the cache shares
            // the Redis server; RedisCommandNumberOfRetries and RedisCommandMinRetryInterval are
            // not set in that branch. When it is false, every property is taken from the cache
            // settings.
            var redisCacheConfigurationTarget = redisCacheConfiguration.RedisCacheUseStreamsConfiguration
                ? new RedisCacheConfiguration
                {
                    RedisCacheUseStreamsConfiguration = true,
                    ServiceName = redisCacheConfiguration.ServiceName,
                    MaximumAllowedExpirationTimeInMs = redisCacheConfiguration.MaximumAllowedExpirationTimeInMs,
                    RedisCacheAddresses = redisConfiguration.RedisAddresses,
                    RedisCacheUser = redisConfiguration.RedisUser,
                    RedisCachePassword = redisConfiguration.RedisPassword,
                    RedisCacheAbortOnConnectFail = redisConfiguration.RedisAbortOnConnectFail,
                    RedisCacheConnectTimeout = redisConfiguration.RedisConnectTimeout,
                    RedisCacheCommandsTimeout = redisConfiguration.RedisCommandsTimeout,
                    RedisCacheSslEnabled = redisConfiguration.RedisSslEnabled,
                    RedisCacheDebugSslIssues = redisConfiguration.RedisDebugSslIssues,
                    RedisCacheSslSkipValidation = redisConfiguration.RedisSslSkipValidation,
                    RedisCacheSslHost = redisConfiguration.RedisSslHost,
                    RedisCacheSslCertificate = redisConfiguration.RedisSslCertificate,
                    RedisCacheSslLocalCertificate = redisConfiguration.RedisSslLocalCertificate,
                    RedisCacheEnabledSslProtocols = redisConfiguration.RedisEnabledSslProtocols,
                    RedisCacheCertificateRevocationCheckMode = redisConfiguration.RedisCertificateRevocationCheckMode,
                    RedisCacheConnectionRetryTimeInMs = redisConfiguration.RedisConnectionRetryTimeInMs,
                    RedisCacheConnectionRetryPolicyType = redisConfiguration.RedisConnectionRetryPolicyType
                }
                : new RedisCacheConfiguration
                {
                    RedisCacheUseStreamsConfiguration = false,
                    ServiceName = redisCacheConfiguration.ServiceName,
                    MaximumAllowedExpirationTimeInMs = redisCacheConfiguration.MaximumAllowedExpirationTimeInMs,
                    RedisCacheAddresses = redisCacheConfiguration.RedisCacheAddresses,
                    RedisCacheUser = redisCacheConfiguration.RedisCacheUser,
                    RedisCachePassword = redisCacheConfiguration.RedisCachePassword,
                    RedisCacheAbortOnConnectFail = redisCacheConfiguration.RedisCacheAbortOnConnectFail,
                    RedisCacheConnectTimeout = redisCacheConfiguration.RedisCacheConnectTimeout,
                    RedisCacheCommandsTimeout = redisCacheConfiguration.RedisCacheCommandsTimeout,
                    RedisCacheSslEnabled = redisCacheConfiguration.RedisCacheSslEnabled,
                    RedisCacheDebugSslIssues = redisCacheConfiguration.RedisCacheDebugSslIssues,
                    RedisCacheSslSkipValidation = redisCacheConfiguration.RedisCacheSslSkipValidation,
                    RedisCacheSslHost = redisCacheConfiguration.RedisCacheSslHost,
                    RedisCacheSslCertificate = redisCacheConfiguration.RedisCacheSslCertificate,
                    RedisCacheSslLocalCertificate = redisCacheConfiguration.RedisCacheSslLocalCertificate,
                    RedisCacheEnabledSslProtocols = redisCacheConfiguration.RedisCacheEnabledSslProtocols,
                    RedisCacheCertificateRevocationCheckMode = redisCacheConfiguration.RedisCacheCertificateRevocationCheckMode,
                    RedisCacheConnectionRetryTimeInMs = redisCacheConfiguration.RedisCacheConnectionRetryTimeInMs,
                    RedisCacheConnectionRetryPolicyType = redisCacheConfiguration.RedisCacheConnectionRetryPolicyType,
                    RedisCommandNumberOfRetries = redisCacheConfiguration.RedisCommandNumberOfRetries,
                    RedisCommandMinRetryInterval = redisCacheConfiguration.RedisCommandMinRetryInterval
                };

            // It is registered last, so it takes precedence over any IRedisCacheConfiguration that
            // the assembly scan produced.
            builder.RegisterInstance(redisCacheConfigurationTarget).As<IRedisCacheConfiguration>().SingleInstance();
        }

        /// <summary>
        /// Registers each generic class as each of its generic interfaces declared in the same
        /// three assemblies; generic interfaces from other assemblies, such as framework
        /// collections, are ignored.
        /// </summary>
        private static void RegisterGenericTypes(ContainerBuilder builder, Assembly[] distributedAssemblies)
        {
            // GetTypes yields type definitions, so these are open generic classes such as a
            // Handler<T>.
            var allTypes = distributedAssemblies
                .SelectMany(s => s.GetTypes())
                .Where(w => w.IsClass && w.IsGenericType);

            foreach (var type in allTypes)
            {
                var genericTypes = type.GetInterfaces()
                    .Where(w => w.IsGenericType && distributedAssemblies.Contains(w.Assembly));
                foreach (var genericType in genericTypes)
                {
                    // A class with two matching interfaces is registered once per interface, each
                    // as a separate registration.
                    builder.RegisterGeneric(type).As(genericType);
                }
            }
        }
    }
}

/*
 * Builds an Autofac container as an application would. Logging and health-check services are
 * populated from a ServiceCollection, optional registrations are applied, and RegisterDistributed
 * runs last. The tests check against a running Redis where the cache takes its Redis settings
 * from, and that scanned or hand-registered consumers receive published messages. They also check
 * which storage client is picked from the registered SDK clients, and what health statuses are
 * reported. Env sets environment variables for one test's scope and restores them on dispose, so
 * configuration read while building the container sees the changed values.
 */
using System.Collections.Concurrent;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Amazon.S3;
using Autofac;
using Autofac.Core;
using Autofac.Extensions.DependencyInjection;
using DormeVia.Storage.Abstractions;
using DormeVia.Storage.Aws;
using DormeVia.Storage.Minio;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Minio;
using Peldera.Distributed.Autofac;
using Peldera.Distributed.Cache.Redis.Configuration;
using Peldera.Distributed.Queue;
using Peldera.Distributed.Redis.Configuration;

namespace Peldera.Tests.Distributed;

// Needs RedisAddresses naming a running Redis. The environment variables these tests change are
// read by this class only, whose tests run one after another.
public class DistributedTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task RegisterDistributed_TakesCacheSettingsFromStreamsOrOwn(bool useStreams)
    {
        using var _ = new Env("RedisCacheUseStreamsConfiguration", $"{useStreams}", "RedisCacheAddresses", "127.0.0.1:1",
            "RedisCacheConnectTimeout", "1234", "RedisCommandNumberOfRetries", "7");
        await using var container = Build();

        var redis = container.Resolve<IRedisConfiguration>();
        var cache = container.Resolve<IRedisCacheConfiguration>();
        // RedisAddresses is not changed here, so the streams settings must report exactly what the
        // environment holds.
        Assert.Equal(Environment.GetEnvironmentVariable("RedisAddresses"), redis.RedisAddresses);
        Assert.Equal(useStreams ? redis.RedisAddresses : "127.0.0.1:1", cache.RedisCacheAddresses);
        Assert.Equal(useStreams ? redis.RedisConnectTimeout : 1234, cache.RedisCacheConnectTimeout);
        // Retries are not copied from the streams settings: they keep their defaults there.
        Assert.Equal(useStreams ? 3 : 7, cache.RedisCommandNumberOfRetries);
    }

    [Fact]
    public async Task DiscoveredConsumer_GetsItsMessages_AbstractAndNonPublicSkipped()
    {
        // Passing the test assembly makes RegisterDistributed scan it: PingConsumer is registered,
        // while the abstract, internal and nested variants are not.
        await using var container = Build(null, typeof(DistributedTests).Assembly);
        var publisher = container.Resolve<IDistributedPublisher>();
        await publisher.PublishAsync(new Ping(1));
        await publisher.PublishAsync(new Ping(2));

        // The resolved PingConsumer must be the same instance the queue delivered to; otherwise
        // Received stays empty and Take returns -1 for each missing message.
        Assert.Equal([1, 2], Take(container.Resolve<PingConsumer>().Received, 2));
        Assert.False(container.IsRegistered<AbstractPingConsumer>());
        Assert.False(container.IsRegistered<InternalPingConsumer>());
        Assert.False(container.IsRegistered<NestedPingConsumer>());
    }

    [Fact]
    public async Task ConsumerRegisteredByHand_GetsItsMessages()
    {
        // No assembly is scanned here, so only the hand-registered PongConsumer exists and
        // PingConsumer stays unregistered.
        await using var container = Build(b => b.RegisterDistributedConsumer<PongConsumer>());
        await container.Resolve<IDistributedPublisher>().PublishAsync(new Pong(3));

        Assert.Equal([3], Take(container.Resolve<PongConsumer>().Received, 1));
        Assert.False(container.IsRegistered<PingConsumer>());
    }

    [Theory]
    [InlineData(true, true, typeof(MinioStorageClient))]
    [InlineData(false, true, typeof(S3StorageClient))]
    [InlineData(false, false, null)]
    public async Task StorageClient_MinioFirst_ThenS3_ElseConfigurationError(bool minio, bool s3, Type? expected)
    {
        // The storage client is resolved under the "Distributed" key. Registering both SDK clients
        // still yields the Minio client, and with neither registered, resolution fails.
        await using var container = Build(b =>
        {
            if (minio)
                b.RegisterInstance(new MinioClient().WithEndpoint("localhost", 9000).WithCredentials("a", "b").Build()).As<IMinioClient>();
            if (s3)
                b.RegisterInstance(new AmazonS3Client("a", "b", Amazon.RegionEndpoint.USEast1)).As<IAmazonS3>();
        });

        if (expected != null)
        {
            Assert.IsType(expected, container.ResolveKeyed<IStorageClient>("Distributed"));
            return;
        }
        // Autofac wraps the factory's ConfigurationErrorsException in a
        // DependencyResolutionException, so the test checks the inner exception.
        var error = Assert.Throws<DependencyResolutionException>(() => container.ResolveKeyed<IStorageClient>("Distributed"));
        Assert.IsType<ConfigurationErrorsException>(error.InnerException);
    }

    [Fact]
    public async Task HealthChecks_HealthyWithRedis_TheirFailureStatusesAtAClosedPort()
    {
        // With streams configuration on, RedisCache uses the same addresses as Redis, so both
        // checks follow the one Redis the tests need.
        using var _ = new Env("RedisCacheUseStreamsConfiguration", "true");
        await using (var up = Build())
            Assert.Equal("Redis: Healthy, RedisCache: Healthy", await CheckAsync(up));

        // Binding to port 0 lets the OS pick a free port. Stopping the listener right away leaves
        // a port where nothing accepts connections.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var __ = new Env("RedisAddresses", $"127.0.0.1:{closedPort}");
        await using var down = Build();
        // Redis reports Unhealthy, the failure status passed in Build, while RedisCache reports
        // Degraded at the same unreachable address.
        Assert.Equal("Redis: Unhealthy, RedisCache: Degraded", await CheckAsync(down));
    }

    private static IContainer Build(Action<ContainerBuilder>? register = null, params Assembly[] consumerAssemblies)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        // HealthStatus.Unhealthy is the failure status handed to the distributed health checks.
        services.AddHealthChecks().AddDistributedHealthChecks(HealthStatus.Unhealthy);
        var builder = new ContainerBuilder();
        builder.Populate(services);
        register?.Invoke(builder);
        builder.RegisterDistributed(consumerAssemblies);
        return builder.Build();
    }

    private static async Task<string> CheckAsync(IContainer container)
    {
        var report = await container.Resolve<HealthCheckService>().CheckHealthAsync();
        // Entries are sorted by key so the joined string is stable, with "Redis" before
        // "RedisCache".
        return string.Join(", ", report.Entries.OrderBy(e => e.Key).Select(e => $"{e.Key}: {e.Value.Status}"));
    }

    private static int[] Take(BlockingCollection<int> received, int count) =>
        Enumerable.Range(0, count).Select(_ => received.TryTake(out var id, 10000) ? id : -1).ToArray();

    /// <summary>
    /// This public class is nested in the test class, and the discovery test expects scanning to
    /// skip it.
    /// </summary>
    public class NestedPingConsumer : PingConsumer;

    private sealed class Env : IDisposable
    {
        /// <summary>
        /// Holds each variable's value from before the change, or null if it was unset. Restoring
        /// null removes the variable again.
        /// </summary>
        private readonly Dictionary<string, string?> _previous = new();

        public Env(params string[] namesAndValues)
        {
            // Arguments are read two at a time as a name and its value, so the array needs an even
            // length.
            for (var i = 0; i < namesAndValues.Length; i += 2)
            {
                _previous[namesAndValues[i]] = Environment.GetEnvironmentVariable(namesAndValues[i]);
                Environment.SetEnvironmentVariable(namesAndValues[i], namesAndValues[i + 1]);
            }
        }

        public void Dispose()
        {
            foreach (var (name, value) in _previous)
                Environment.SetEnvironmentVariable(name, value);
        }
    }
}

public record Ping(int Id);

public record Pong(int Id);

public class PingConsumer : IDistributedConsumer<Ping>
{
    /// <summary>
    /// A BlockingCollection lets Take wait for IDs that message delivery adds from another thread.
    /// </summary>
    public BlockingCollection<int> Received { get; } = new();

    public Task ConsumeAsync(Ping message)
    {
        Received.Add(message.Id);
        return Task.CompletedTask;
    }
}

public class PongConsumer : IDistributedConsumer<Pong>
{
    public BlockingCollection<int> Received { get; } = new();

    public Task ConsumeAsync(Pong message)
    {
        Received.Add(message.Id);
        return Task.CompletedTask;
    }
}

/// <summary>
/// The discovery test expects this abstract consumer not to be registered.
/// </summary>
public abstract class AbstractPingConsumer : PingConsumer;

/// <summary>
/// The discovery test expects this non-public consumer not to be registered.
/// </summary>
internal class InternalPingConsumer : PingConsumer;

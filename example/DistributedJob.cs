/*
 * Demonstrates the distributed library end to end. A container built with this assembly's
 * consumers publishes two Greeting messages and waits for GreetingConsumer to signal each one. It
 * then prints the keyed storage client and the health report. Next it sets both Redis addresses to
 * a port that was just freed, builds a container with no consumer assemblies, and prints the
 * health report again.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using DormeVia.Storage.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Minio;
using Peldera.Distributed.Autofac;
using Peldera.Distributed.Queue;

namespace Peldera.Example;

/// <summary>
/// distributed: with RedisAddresses (and the other Redis settings) in the environment, a container
/// built by RegisterDistributed over this assembly, its consumer fed through Redis, the storage
/// client and the health checks; then the health checks against a closed port.
/// </summary>
public static class DistributedJob
{
    public static async Task RunAsync(string[] args)
    {
        await using (var container = Build(typeof(DistributedJob).Assembly))
        {
            var publisher = container.Resolve<IDistributedPublisher>();
            await publisher.PublishAsync(new Greeting("hello"));
            await publisher.PublishAsync(new Greeting("world"));
            var consumer = container.Resolve<GreetingConsumer>();
            for (var i = 0; i < 2; i++)
                await consumer.Received.WaitAsync(TimeSpan.FromSeconds(10));

            Console.WriteLine($"storage client: {container.ResolveKeyed<IStorageClient>("Distributed")}");
            await PrintHealthAsync(container);
        }

        // Port 0 lets the OS pick a free port, and stopping the listener most likely leaves
        // nothing listening on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Both Redis address variables point at the closed port before the second container is
        // built.
        Environment.SetEnvironmentVariable("RedisAddresses", $"127.0.0.1:{closedPort}");
        Environment.SetEnvironmentVariable("RedisCacheAddresses", $"127.0.0.1:{closedPort}");
        Console.WriteLine($"with Redis at closed port {closedPort}:");
        // Built with no consumer assemblies.
        await using (var container = Build())
            await PrintHealthAsync(container);
    }

    private static IContainer Build(params Assembly[] consumerAssemblies)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddHealthChecks().AddDistributedHealthChecks();
        var builder = new ContainerBuilder();
        builder.Populate(services);
        // A fixed MinIO client for localhost port 9000 is registered as IMinioClient.
        builder.RegisterInstance(new MinioClient().WithEndpoint("localhost", 9000).WithCredentials("access", "secret").Build()).As<IMinioClient>();
        builder.RegisterDistributed(consumerAssemblies);
        return builder.Build();
    }

    private static async Task PrintHealthAsync(IContainer container)
    {
        var report = await container.Resolve<HealthCheckService>().CheckHealthAsync();
        // Prints each entry's status and, when a check threw, the exception's type name.
        foreach (var (name, entry) in report.Entries)
            Console.WriteLine($"health {name}: {entry.Status} {entry.Exception?.GetType().Name}");
    }
}

public record Greeting(string Text);

public class GreetingConsumer : IDistributedConsumer<Greeting>
{
    /// <summary>
    /// Starts at zero; each consumed message releases one count, and RunAsync waits on those
    /// counts.
    /// </summary>
    public SemaphoreSlim Received { get; } = new(0);

    public Task ConsumeAsync(Greeting message)
    {
        Console.WriteLine($"consumer received: {message.Text}");
        Received.Release();
        return Task.CompletedTask;
    }
}

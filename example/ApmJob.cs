/*
 * Demonstrates the logging library's APM helpers twice, the second time after setting EnableApm to
 * false in the process environment. Each run builds a service collection with AddApm and a filter
 * that prints to the console, then gets a logger. It captures a transaction with a label, user
 * context, a nested span, an error and a metric. It then starts a second transaction from the
 * span's tracing data, and a third that looks like a health-check request.
 */
using Elastic.Apm.Api;
using Microsoft.Extensions.DependencyInjection;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm;
using Peldera.Logging.Apm.Extensions;
using Peldera.Logging.Apm.Filters;
using Peldera.Logging.Logger;

namespace Peldera.Example;

/// <summary>
/// apm: Peldera.Logging.Apm traces, enriches logs and filters; the agent's settings come from the
/// environment (EnableApm, ELASTIC_APM_SERVER_URL, ...). Runs once as set, then once with EnableApm off.
/// </summary>
public static class ApmJob
{
    public static async Task RunAsync(string[] args)
    {
        await RunOnceAsync();
        // Set between the runs because RunOnceAsync loads its configuration from the environment
        // each time it starts.
        Environment.SetEnvironmentVariable("EnableApm", "false");
        Console.WriteLine("--- again with EnableApm off");
        await RunOnceAsync();
    }

    private static async Task RunOnceAsync()
    {
        var configuration = ConfigurationProvider.LoadFromEnvironmentVariables<ICustomLoggerConfiguration>();
        var services = new ServiceCollection().AddApm(configuration);
        // Shows each transaction that the health-URL filter let through on its way to the server.
        services.AddApmFilter(transaction =>
        {
            Console.WriteLine($"to the server: transaction {transaction.Name} trace {transaction.TraceId}");
            return transaction;
        });
        // Reuses an already initialized LogManager logger; otherwise a factory builds one from the
        // same configuration and an empty collection.
        var logger = LogManager.IsInitialized()
            ? LogManager.GetLogger()
            : new ExtendedLoggerFactory(configuration, []).CreateLogger();

        TraceContext tracingData = null;
        await logger.CaptureTransactionAsync("checkout", async () =>
        {
            logger.AddTransactionLabel("order", "42").SetUserContext("7", "alice");
            logger.Info("inside the transaction");
            await logger.CaptureSpanAsync("load order", async () =>
            {
                logger.Info("inside the span");
                // Captured inside the span so the next transaction can continue this trace.
                tracingData = logger.GetTracingData();
                await Task.Delay(20);
            });
            logger.Error("payment failed", new InvalidOperationException("card declined"));
            logger.BuildEnrichedMetric("checkout_payload").WithBytesValue(512).Send();
        });
        // Prints a placeholder when TraceData is null.
        Console.WriteLine($"tracing data: {tracingData.TraceData ?? "(none)"}");

        var shipping = logger.StartTransaction("ship", tracingContext: tracingData);
        logger.Info("inside the continued transaction");
        Console.WriteLine($"second transaction: trace {shipping?.TraceId ?? "(none)"}, parent {shipping?.ParentId ?? "(none)"}");
        logger.StopTransaction(shipping);

        var health = logger.StartTransaction("GET /health", "request");
        // StartTransaction may return null, so the request context is set only on a real
        // transaction.
        if (health != null)
        {
            health.Context.Request = new Request("GET", new Url { Full = "http://localhost/health", PathName = "/health" });
        }
        logger.StopTransaction(health);
        Console.WriteLine($"ended transaction {health?.Name ?? "(none)"}: no \"to the server\" line follows for it");

        // The agent sends in the background: give it time before the process ends.
        await Task.Delay(TimeSpan.FromSeconds(2));
    }
}

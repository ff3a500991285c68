/*
 * Tests the Peldera logger's Elastic APM integration against an ApmIntakeServer running in the
 * same process. ApmFixture starts the agent once, keeps every log event that passes through its
 * enricher, and polls the server's event queue for the transactions and spans that were sent. The
 * tests drive transactions, spans, labels, filters and logging through the logger, then match what
 * was logged against what reached the server by ID. The agent, the filters and the on/off state
 * are shared, so all tests sit in one collection.
 */
using System.Text.Json;
using ApmServer;
using Elastic.Apm;
using Elastic.Apm.Api;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm;
using Peldera.Logging.Apm.Extensions;
using Peldera.Logging.Apm.Filters;
using Peldera.Logging.Logger;
using Serilog.Core;
using Serilog.Events;

namespace Peldera.Tests.Apm;

/// <summary>
/// Fixed agent settings. Only EnableApm, ApmServerUrl and ApmTransactionSampleRate can be set at
/// init, and ApmServerUrl stays null unless it is given.
/// </summary>
public sealed class ApmSettings : ICustomLoggerConfiguration
{
    public string ServiceName => "orders";
    public string TeamName => "core";
    public string Version => "1.2.3";
    public string Environment => "test";
    public bool EnableApm { get; init; } = true;
    public Uri ApmServerUrl { get; init; }
    public string ApmSecretToken => "token";
    public string? ApmLogLevel => null;
    public bool ApmCentralConfig => false;
    public int ApmMaxBatchEventCount => 10;
    public double ApmTransactionSampleRate { get; init; } = 1;
    public int ApmMetricsIntervalInSeconds => 30;
    public string ApmFlushInterval => "0s";
}

/// <summary>
/// The agent starts once per process: here, through UseApm on an application builder, reporting to
/// a stand-in APM server in this process. Logged events are kept after the APM enrichers ran.
/// </summary>
public sealed class ApmFixture : ILogEventEnricher
{
    /// <summary>
    /// Field initializers run before the constructor body, so the server is listening and its Url
    /// is known when Settings is built.
    /// </summary>
    public readonly ApmIntakeServer Server = new();
    public readonly ApmSettings Settings;
    public readonly Exception? FilterBeforeStart;
    public readonly List<LogEvent> Logs = [];

    public ApmFixture()
    {
        Settings = new ApmSettings { ApmServerUrl = new Uri(Server.Url) };
        var app = new ApplicationBuilder(new ServiceCollection().BuildServiceProvider());
        // NaN can't be written as JSON: AgentConfiguration fails, so APM is on but the agent not started.
        Assert.ThrowsAny<ArgumentException>(() => app.UseApm(new ApmSettings { ApmTransactionSampleRate = double.NaN }));
        // Recorded before the real UseApm below, while the agent is not yet running.
        // AddApmFilterBeforeTheAgentStartsThrows reads it later.
        FilterBeforeStart = Record.Exception(() => new ServiceCollection().AddApmFilter(t => t));
        app.UseApm(Settings);
        // From here on, every log event passes through Enrich, and Logged searches what it kept.
        LogManager.AddEnricher(this);
    }

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        // Log events may arrive from several threads, so writes to and reads of Logs share one
        // lock.
        lock (Logs) Logs.Add(logEvent);
    }

    /// <summary>
    /// Returns a property of the latest event whose rendered text equals message. A scalar is cast
    /// to string, so a non-string scalar throws InvalidCastException; any other value is rendered
    /// with ToString; a missing property gives null. If no event matches, Last throws
    /// InvalidOperationException.
    /// </summary>
    public string? Logged(string message, string property)
    {
        lock (Logs)
            return Logs.Last(e => e.RenderMessage() == message).Properties.GetValueOrDefault(property) switch
            {
                ScalarValue scalar => (string)scalar.Value,
                { } value => value.ToString(),
                null => null
            };
    }

    /// <summary>
    /// Polls up to 300 times with a 50 ms sleep after each pass, about 15 seconds in all.
    /// Enumerating the ConcurrentQueue takes a snapshot, so events added meanwhile show up on the
    /// next pass.
    /// </summary>
    public JsonElement Sent(string type, string name)
    {
        for (var i = 0; i < 300; i++, Thread.Sleep(50))
            foreach (var (t, body) in Server.Events)
                if (t == type && Name(body) == name)
                    return body;
        throw new TimeoutException($"{type} {name} not sent");
    }

    /// <summary>
    /// Counts events of any type that carry the name.
    /// </summary>
    public int Count(string name) => Server.Events.Count(e => Name(e.Body) == name);

    private static string? Name(JsonElement body) => body.TryGetProperty("name", out var name) ? name.GetString() : null;
}

/// <summary>
/// xUnit builds one ApmFixture for the whole collection and runs its tests one at a time. The
/// single agent and the temporary switch-off in DisabledApmRunsTheActionsUntraced rely on that.
/// </summary>
[CollectionDefinition("Apm")]
public class ApmCollection : ICollectionFixture<ApmFixture>;

[Collection("Apm")]
public class ApmTests(ApmFixture apm)
{
    private readonly IExtendedLogger _logger = LogManager.GetLogger();

    [Fact]
    public void UseApmStartedTheAgentOnceFromTheSettingsAndDropsHealthTransactions()
    {
        // A second UseApm on a fresh builder must pass without error while the agent is already
        // running.
        new ApplicationBuilder(new ServiceCollection().BuildServiceProvider()).UseApm(apm.Settings);
        var services = new ServiceCollection().AddApm(apm.Settings);
        Assert.DoesNotContain(services, d => d.ServiceType == typeof(ITracer));

        _logger.StopTransaction(_logger.StartTransaction("GET /health"));
        _logger.StopTransaction(_logger.StartTransaction("GET /orders"));
        // Waiting for the later /orders transaction first gives the earlier health transaction
        // time to arrive had it been sent, so a zero count means it was dropped.
        apm.Sent("transaction", "GET /orders");
        Assert.Equal(0, apm.Count("GET /health"));
        // The metadata event carries the settings' ServiceName and TeamName, the latter as the
        // team_name label.
        var metadata = apm.Server.Events.First(e => e.Type == "metadata").Body;
        Assert.Equal("orders", metadata.GetProperty("service").GetProperty("name").GetString());
        Assert.Equal("core", metadata.GetProperty("labels").GetProperty("team_name").GetString());
    }

    [Fact]
    public void AddApmFilterBeforeTheAgentStartsThrows() =>
        Assert.StartsWith("Apm agent is not initialize", apm.FilterBeforeStart?.Message);

    [Fact]
    public async Task TransactionsAndSpansCarryLabelsAndUserAndContinueATrace()
    {
        TraceContext context = null;
        // context is taken inside the span, so the transactions started from it below continue the
        // same trace with the span as their parent.
        var result = await _logger.CaptureTransactionAsync("order", async () =>
        {
            _logger.AddTransactionLabel("shop", "north").SetUserContext("7", "alice");
            return await _logger.CaptureSpanAsync("load", () =>
            {
                context = _logger.GetTracingData();
                return Task.FromResult(5);
            });
        });
        _logger.StopTransaction(_logger.StartTransaction("continued", tracingContext: context));
        await _logger.CaptureTransaction<int>("obsolete", () => Task.FromResult(1), tracingContext: context);

        Assert.Equal(5, result);
        var order = apm.Sent("transaction", "order");
        // Transaction labels reach the intake under context.tags.
        Assert.Equal("north", order.GetProperty("context").GetProperty("tags").GetProperty("shop").GetString());
        Assert.Equal("alice", order.GetProperty("context").GetProperty("user").GetProperty("username").GetString());
        var span = apm.Sent("span", "load");
        Assert.Equal(order.GetProperty("id").GetString(), span.GetProperty("parent_id").GetString());
        foreach (var name in new[] { "continued", "obsolete" })
        {
            var continued = apm.Sent("transaction", name);
            Assert.Equal(order.GetProperty("trace_id").GetString(), continued.GetProperty("trace_id").GetString());
            Assert.Equal(span.GetProperty("id").GetString(), continued.GetProperty("parent_id").GetString());
        }
    }

    [Fact]
    public void LogsCarryTraceIdsAndErrorsAreCapturedOnTheTransaction()
    {
        // Logged before any transaction, so it is expected to carry no trace.id.
        _logger.Info("outside");
        _logger.CaptureTransaction("enriched", () =>
        {
            _logger.Info("in transaction");
            _logger.CaptureSpan("step", () => _logger.Info("in span"));
            _logger.Warning("warned", new TimeoutException("slow"));
            _logger.Error("failed", new InvalidOperationException("broken"));
            // Info with an exception is not expected to be captured: only the Warning and Error
            // messages are asserted below, in that order.
            _logger.Info("informed", new ArgumentException("not captured"));
        });

        var transaction = apm.Sent("transaction", "enriched");
        var span = apm.Sent("span", "step");
        Assert.Null(apm.Logged("outside", "trace.id"));
        Assert.Equal(transaction.GetProperty("id").GetString(), apm.Logged("in transaction", "transaction.id"));
        Assert.Equal(transaction.GetProperty("trace_id").GetString(), apm.Logged("in transaction", "trace.id"));
        Assert.Null(apm.Logged("in transaction", "span.id"));
        Assert.Equal(span.GetProperty("id").GetString(), apm.Logged("in span", "span.id"));
        // Errors are matched to this transaction by transaction_id and reduced to distinct
        // messages, so Assert.Equal checks both which were sent and the order they arrived in.
        var errors = apm.Server.Events.Where(e => e.Type == "error" &&
                e.Body.GetProperty("transaction_id").GetString() == transaction.GetProperty("id").GetString())
            .Select(e => e.Body.GetProperty("exception").GetProperty("message").GetString()).Distinct();
        Assert.Equal(["slow", "broken"], errors);
    }

    [Fact]
    public void FiltersDropOrKeepTransactions()
    {
        // The collection is thrown away, and the assertions below show whether the filters take
        // effect on the logger anyway.
        new ServiceCollection()
            .AddApmUrlFilter("/private")
            .AddApmSampleRateUrlFilter("sampled", 49)
            .AddApmFilter(t => { t.SetLabel("filtered", "yes"); return t; });
        foreach (var path in new[] { "/private/keys", "/public/keys" })
        {
            var transaction = _logger.StartTransaction(path);
            // Each transaction gets a Request with its path for the URL filter to match against
            // "/private".
            transaction.Context.Request = new Request("GET", new Url { PathName = path });
            _logger.StopTransaction(transaction);
        }
        for (var i = 0; i < 100; i++)
            _logger.StopTransaction(_logger.StartTransaction("sampled"));
        // last is stopped after all the others, and waiting for it gives the earlier ones time to
        // arrive before they are counted.
        _logger.StopTransaction(_logger.StartTransaction("last"));

        var last = apm.Sent("transaction", "last");
        Assert.Equal("yes", last.GetProperty("context").GetProperty("tags").GetProperty("filtered").GetString());
        Assert.Equal(0, apm.Count("/private/keys"));
        Assert.Equal(1, apm.Count("/public/keys"));
        // A range of 25 to 75 out of 100 leaves room for random sampling.
        Assert.InRange(apm.Count("sampled"), 25, 75);
    }

    [Fact]
    public async Task DisabledApmRunsTheActionsUntraced()
    {
        // Turns APM off. The finally block turns it back on with the fixture settings so that
        // later tests in the shared collection still trace.
        new ServiceCollection().AddApm(new ApmSettings { EnableApm = false });
        var ran = 0;
        try
        {
            _logger.CaptureTransaction("off", () => _logger.CaptureSpan("off span", () => _logger.Info($"ran {++ran}")));
            // ran reaches 2: once from the Info inside the untraced span and once from the async
            // result.
            ran += await _logger.CaptureTransactionAsync("off async", () => Task.FromResult(1));
            Assert.Null(_logger.StartTransaction("off started"));
        }
        finally
        {
            new ServiceCollection().AddApm(apm.Settings);
        }

        _logger.StopTransaction(_logger.StartTransaction("on again"));
        apm.Sent("transaction", "on again");
        Assert.Equal(2, ran);
        Assert.Null(apm.Logged("ran 1", "trace.id"));
        Assert.Equal(0, apm.Count("off") + apm.Count("off span") + apm.Count("off async"));
    }

    [Fact]
    public void EnrichedMetricCarriesTheTraceIdAndAgentConfigurationHoldsTheSettings()
    {
        string traceId = null;
        // traceId is read inside the transaction so that the traced metric's Data can be checked
        // for it.
        _logger.CaptureTransaction("metric", () =>
        {
            traceId = Agent.Tracer.CurrentTransaction.TraceId;
            _logger.BuildEnrichedMetric("traced").WithBytesValue(3).Send();
        });
        _logger.BuildEnrichedMetric("untraced").Send();
        Assert.Contains($"(\"trace_id\": \"{traceId}\")", apm.Logged("Metric traced", "Data"));
        Assert.DoesNotContain("trace_id", apm.Logged("Metric untraced", "Data"));

        // AgentConfiguration maps the settings onto the ElasticApm section. With ApmLogLevel null,
        // LogLevel comes out as "Error", and EnableApm true comes out as "True".
        var section = new AgentConfiguration(apm.Settings).GetSection("ElasticApm");
        Assert.Equal(apm.Server.Url, section["ServerUrl"]);
        Assert.Equal("orders", section["ServiceName"]);
        Assert.Equal("1.2.3", section["ServiceVersion"]);
        Assert.Equal("team_name=core", section["GlobalLabels"]);
        Assert.Equal("token", section["SecretToken"]);
        Assert.Equal("0s", section["FlushInterval"]);
        Assert.Equal("Error", section["LogLevel"]);
        Assert.Equal("True", section["Enabled"]);
    }
}

/*
 * Builds the settings for the Elastic APM agent from the custom logger configuration and exposes
 * them through the standard IConfiguration interface. The constructor copies each setting into a
 * read-only property. As its last step, it serializes the public properties to JSON under an
 * ElasticApm root and loads that JSON into an in-memory configuration. The indexer, GetChildren,
 * GetSection and GetReloadToken all read from that built configuration, so the agent sees keys
 * such as ElasticApm:ServiceName.
 */
using System.Text.RegularExpressions;
using System.Text.Json;
using Elastic.Apm;
using Elastic.Apm.Helpers;
using Peldera.Logging.Abstractions.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;

namespace Peldera.Logging.Apm;

public class AgentConfiguration : IConfiguration
{
    private IConfiguration _configuration;
    public bool Enabled { get; }
    public string Environment { get; }
    public string FlushInterval { get; }
    public int MaxBatchEventCount { get; }
    public string SecretToken { get; }
    public Uri ServerUrl { get; }
    public string ServiceName { get; }
    public string GlobalLabels { get; }
    public string HostName { get; }
    public string ServiceVersion { get; }

    public IReadOnlyList<WildcardMatcher> TransactionIgnoreUrls { get; }
    public double TransactionSampleRate { get; }

    public bool CaptureHeaders { get; } = true;
    public bool CentralConfig { get; }
    public int StackTraceLimit { get; } = -1;
    public int TransactionMaxSpans { get; } = -1;
    /// <summary>
    /// Stays Error when ApmLogLevel is null, because the constructor falls back to this initial
    /// value.
    /// </summary>
    public string LogLevel { get; } = "Error";

    public string this[string key]
    {
        get => _configuration[key];
        set => _configuration[key] = value;
    }

    private double MetricsIntervalInMilliseconds { get; }

    public AgentConfiguration(ICustomLoggerConfiguration configuration)
    {
        Enabled = configuration.EnableApm;
        LogLevel = configuration.ApmLogLevel ?? LogLevel;
        CentralConfig = configuration.ApmCentralConfig;
        MaxBatchEventCount = configuration.ApmMaxBatchEventCount;
        Environment = configuration.Environment;
        ServerUrl = configuration.ApmServerUrl;
        ServiceName = configuration.ServiceName;
        // A null TeamName still yields the label "team_name=", because string concatenation treats
        // null as empty.
        GlobalLabels = "team_name=" + configuration.TeamName;
        HostName = GetHostName(configuration.ServiceName);
        ServiceVersion = configuration.Version;
        SecretToken = configuration.ApmSecretToken;
        TransactionSampleRate = configuration.ApmTransactionSampleRate;
        // One matcher per pattern of a comma-separated list that skips health, heartbeat and
        // static-file requests.
        TransactionIgnoreUrls =
        [
            .. "/VAADIN/*, /heartbeat*, /favicon.ico, *.js, *.css, *.jpg, *.jpeg, *.png, *.gif, *.webp, *.svg, *.woff, *.woff2, /health"
                .Split(", ").Select(WildcardMatcher.ValueOf),
        ];
        // Converts seconds to milliseconds, e.g. 30 seconds gives 30000.
        MetricsIntervalInMilliseconds = TimeSpan.FromSeconds(configuration.ApmMetricsIntervalInSeconds).TotalMilliseconds;
        FlushInterval = configuration.ApmFlushInterval;
        // Must run last: the JSON is taken from the property values at this moment, so a property
        // set afterwards would not reach the agent.
        _configuration = GetConfiguration();
    }

    /// <summary>
    /// Looks for a dashed IPv4 address right after "ip-" in the machine name. For example, host
    /// "ip-10-0-1-23.local" with service "orders" becomes "orders-10-0-1-23", while a name without
    /// that pattern is returned unchanged.
    /// </summary>
    private string GetHostName(string serviceName)
    {
        var hostName = System.Net.Dns.GetHostName();
        var regex = new Regex("(?<=ip-)((?:\\d{1,3}-){3}\\d{1,3})");
        var dnsMatch = regex.Match(hostName);
        return dnsMatch.Success
            ? $"{serviceName}-{dnsMatch.Value}"
            : hostName;
    }

    private IConfiguration GetConfiguration()
    {
        var jsonConfig = @"{""ElasticApm"": " + JsonSerializer.Serialize(this) + "}";
        var stream = new MemoryStream();
        var writer = new StreamWriter(stream);
        writer.Write(jsonConfig);
        writer.Flush();
        // Flush pushes the buffered text into the stream, and rewinding to the start lets
        // AddJsonStream read the JSON just written.
        stream.Position = 0;
        return new ConfigurationBuilder().AddJsonStream(stream).Build();
    }

    public IEnumerable<IConfigurationSection> GetChildren()
    {
        return _configuration.GetChildren();
    }

    public IChangeToken GetReloadToken()
    {
        return _configuration.GetReloadToken();
    }

    public IConfigurationSection GetSection(string key)
    {
        return _configuration.GetSection(key);
    }
}

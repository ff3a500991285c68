/*
 * Declares the logging and APM agent settings as read-only properties, each marked with
 * ConfigurationOptions; every property allows a default, and some give an explicit default value.
 */
using System;
using Peldera.Infra;

namespace Peldera.Logging.Abstractions.Interfaces;

/// <summary>
/// The service's logging and APM agent settings, loaded from environment variables.
/// </summary>
public interface ICustomLoggerConfiguration
{
    /// <summary>
    /// Carries the alias SERVICENAME; ExtendedLoggerFactory stamps this value on every log event as
    /// the ServiceName property.
    /// </summary>
    [ConfigurationOptions(Alias = "SERVICENAME", AllowDefault = true)]
    string ServiceName { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string TeamName { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string Version { get; }

    [ConfigurationOptions(DefaultValue = "local", AllowDefault = true)]
    string Environment { get; }

    [ConfigurationOptions(DefaultValue = false, AllowDefault = true)]
    bool EnableApm { get; }

    [ConfigurationOptions(AllowDefault = true)]
    Uri ApmServerUrl { get; }

    [ConfigurationOptions(AllowDefault = true)]
    string ApmSecretToken { get; }

    /// <summary>
    /// The only setting declared nullable.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true)]
    string? ApmLogLevel { get; }

    [ConfigurationOptions(DefaultValue = false, AllowDefault = true)]
    bool ApmCentralConfig { get; }

    [ConfigurationOptions(DefaultValue = 10, AllowDefault = true)]
    int ApmMaxBatchEventCount { get; }

    [ConfigurationOptions(DefaultValue = 1.0, AllowDefault = true)]
    double ApmTransactionSampleRate { get; }

    [ConfigurationOptions(DefaultValue = 30, AllowDefault = true)]
    int ApmMetricsIntervalInSeconds { get; }

    /// <summary>
    /// Unlike the integer interval above, this default is a duration written as text, 10s.
    /// </summary>
    [ConfigurationOptions(DefaultValue = "10s", AllowDefault = true)]
    string ApmFlushInterval { get; }
}

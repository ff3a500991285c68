/*
 * Builds one Serilog console logger per factory and hands out small loggers that look it up again
 * on every write. Adding an enricher rebuilds the Serilog logger from the stored list, and because
 * ExtendedLogger reads SerilogLogger at each call, loggers created earlier switch to the new
 * pipeline at once. Each write prints the message literally and attaches the optional data as a
 * destructured Data property.
 */
using System.Collections.Generic;
using Peldera.Logging.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Peldera.Logging.Logger;

/// <summary>
/// Console logging through Serilog with the log context, the service's name and the given
/// enrichers.
/// </summary>
public sealed class ExtendedLoggerFactory : IExtendedLoggerFactory
{
    /// <summary>
    /// Level:u3 prints three upper-case letters such as INF or WRN; Properties:j writes the
    /// remaining properties, ServiceName and Data among them, as JSON.
    /// </summary>
    private const string OutputTemplate =
        "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj} {Properties:j}{NewLine}{Exception}";

    private readonly ICustomLoggerConfiguration _configuration;
    private readonly List<ILogEventEnricher> _enrichers;

    public ExtendedLoggerFactory(ICustomLoggerConfiguration configuration, IEnumerable<ILogEventEnricher> enrichers)
    {
        _configuration = configuration;
        // Copied into a private list so that AddEnricher can append without touching the caller's
        // sequence.
        _enrichers = new List<ILogEventEnricher>(enrichers);
        SerilogLogger = Build();
    }

    internal ILogger SerilogLogger { get; private set; }

    public IExtendedLogger CreateLogger() => new ExtendedLogger(this);

    public void AddEnricher(ILogEventEnricher enricher)
    {
        _enrichers.Add(enricher);
        // The whole list is applied to a new configuration, because a Serilog logger's enrichers
        // are fixed once it is created.
        SerilogLogger = Build();
    }

    private ILogger Build() =>
        new LoggerConfiguration()
            .MinimumLevel.Debug()
            .Enrich.FromLogContext()
            .Enrich.WithProperty("ServiceName", _configuration.ServiceName)
            .Enrich.With(_enrichers.ToArray())
            .WriteTo.Console(outputTemplate: OutputTemplate)
            .CreateLogger();

    private sealed class ExtendedLogger(ExtendedLoggerFactory factory) : IExtendedLogger
    {
        public void Debug(string message, Exception? exception = null, object? data = null) =>
            Write(LogEventLevel.Debug, message, exception, data);

        public void Info(string message, Exception? exception = null, object? data = null) =>
            Write(LogEventLevel.Information, message, exception, data);

        public void Warning(string message, Exception? exception = null, object? data = null) =>
            Write(LogEventLevel.Warning, message, exception, data);

        public void Error(string message, Exception? exception = null, object? data = null) =>
            Write(LogEventLevel.Error, message, exception, data);

        private void Write(LogEventLevel level, string message, Exception? exception, object? data)
        {
            // The third argument destructures the data, so an anonymous object such as new {
            // Metric = m } is stored as a structure under Data rather than as its ToString text.
            var logger = data == null ? factory.SerilogLogger : factory.SerilogLogger.ForContext("Data", data, true);
            // The message is a value, not a template, so braces in it are printed as they are.
            logger.Write(level, exception, "{Message:l}", message);
        }
    }
}

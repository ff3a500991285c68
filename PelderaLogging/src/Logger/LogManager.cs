/*
 * Keeps one static logger factory for the process. AddEnricher and GetLogger throw
 * InvalidOperationException until Initialize is called, and calling Initialize again replaces the
 * factory.
 */
using Peldera.Logging.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Serilog.Core;

namespace Peldera.Logging.Logger;

/// <summary>
/// Holds the process's logger factory once it is initialized.
/// </summary>
public static class LogManager
{
    private static IExtendedLoggerFactory? _factory;

    public static void Initialize(IExtendedLoggerFactory factory) => _factory = factory;

    /// <summary>
    /// Lets a caller check first and so avoid the exception from GetLogger.
    /// </summary>
    public static bool IsInitialized() => _factory != null;

    public static void AddEnricher(ILogEventEnricher enricher) => Factory.AddEnricher(enricher);

    public static IExtendedLogger GetLogger() => Factory.CreateLogger();

    private static IExtendedLoggerFactory Factory =>
        _factory ?? throw new InvalidOperationException($"{nameof(LogManager)} is not initialized");
}

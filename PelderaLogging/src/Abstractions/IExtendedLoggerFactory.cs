using Peldera.Logging.Abstractions.Interfaces;
using Serilog.Core;

namespace Peldera.Logging.Abstractions;

public interface IExtendedLoggerFactory
{
    IExtendedLogger CreateLogger();

    /// <summary>
    /// The enricher applies to every logger of this factory, those already created too.
    /// </summary>
    void AddEnricher(ILogEventEnricher enricher);
}

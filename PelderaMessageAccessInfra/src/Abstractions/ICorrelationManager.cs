/*
 * Gets or stores correlation data with no key, by a string key or by an item, and returns a
 * correlation updated with a service name.
 */
using Peldera.MessageAccessInfra.Core;

namespace Peldera.MessageAccessInfra.Abstractions;

public interface ICorrelationManager
{
    CorrelationInfo GetCorrelation();
    CorrelationInfo GetCorrelation(string    sha512);
    CorrelationInfo GetCorrelation<T>(T     item);
    Task SetCorrelation(string     item, CorrelationInfo value);
    Task SetCorrelation<T>(T item, CorrelationInfo value);
    CorrelationInfo SetServiceName(CorrelationInfo correlation);
}

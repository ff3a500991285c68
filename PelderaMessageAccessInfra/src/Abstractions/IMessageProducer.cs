/*
 * Contract for sending a Message to an explicit topic or to a default one, exposing the
 * correlation manager that senders use to fill in correlation data.
 */
using Peldera.MessageAccessInfra.Core;

namespace Peldera.MessageAccessInfra.Abstractions
{
    public interface IMessageProducer : IDisposable
    {
        ICorrelationManager CorrelationManager { get; }
        Task SendMessageAsync(string    topic,
                              Message   message,
                              CancellationToken cancellationToken = default);

        Task SendMessageAsync(Message   message,
                              CancellationToken cancellationToken = default);
    }
}

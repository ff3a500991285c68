/*
 * Contract for a disposable consumer that listens on Topic and hands received messages to the
 * OnNewMessage callback after StartAsync.
 */
using Peldera.MessageAccessInfra.Core;

namespace Peldera.MessageAccessInfra.Abstractions
{
    public interface IMessageConsumer : IDisposable
    {
        string Topic       { get; set; }
        Action<Message> OnNewMessage  { get; set; }

        Task StartAsync(CancellationToken cancellationToken = default);
    }
}

/*
 * Wraps a consumer worker as an Autofac IStartable, so the container starts it once the container
 * is built, and passes asynchronous disposal on to that worker.
 */
using Autofac;
using Peldera.Distributed.Queue;

namespace Peldera.Distributed.Autofac
{
    public class AutoRegistrableConsumerWorker<TConsumerImplementer, TMessage> : IStartable, IAsyncDisposable where TConsumerImplementer : IDistributedConsumer<TMessage>
    {
        private readonly IConsumerWorker<TConsumerImplementer,TMessage> _consumerWorker;

        public AutoRegistrableConsumerWorker(IConsumerWorker<TConsumerImplementer, TMessage> consumerWorker)
        {
            _consumerWorker = consumerWorker;
        }
        public async ValueTask DisposeAsync()
        {
            // The cast requires the injected worker to also implement IAsyncDisposable.
            await ((IAsyncDisposable)_consumerWorker).DisposeAsync();
        }

        public void Start()
        {
            _consumerWorker.Start();
        }
    }
}

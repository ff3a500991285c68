/*
 * Runs a TConsumer over incoming TMessage entries once Start is called.
 */
namespace Peldera.Distributed.Queue
{
    public interface IConsumerWorker<TConsumer, TMessage> where TConsumer : IDistributedConsumer<TMessage>
    {
        void Start();
    }
}

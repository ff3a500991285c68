namespace Peldera.Distributed.Queue
{
    /// <summary>
    /// Adds messages to the stream of their type, where the consumers of that type read them.
    /// </summary>
    public interface IDistributedPublisher
    {
        Task PublishAsync<TMessage>(TMessage message);
    }
}

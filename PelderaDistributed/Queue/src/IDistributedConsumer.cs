namespace Peldera.Distributed.Queue
{
    /// <summary>
    /// Handles the messages of one type that come in on that type's stream.
    /// </summary>
    public interface IDistributedConsumer<in TMessage>
    {
        Task ConsumeAsync(TMessage message);
    }
}

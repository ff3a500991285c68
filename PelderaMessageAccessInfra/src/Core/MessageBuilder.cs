/*
 * Collects an item, correlation and optional topic across separate calls, then builds a Message
 * and sends it through the given producer. BuildAndSendAsync serializes the item into a payload
 * message cached on first build, while BuildAndSendToBucketAsync treats a string item as a storage
 * path.
 */
using Peldera.MessageAccessInfra.Abstractions;


namespace Peldera.MessageAccessInfra.Core
{
    public sealed class MessageBuilder
    {
        private readonly IMessageProducer _producer;
        private          object?          _item;
        private          CorrelationInfo? _correlationInfo;
        private          Message?         _message;
        private          string?          _topic;

        public MessageBuilder(IMessageProducer producer)
        {
            _producer = producer;
        }

        public void SetItem(object item)
        {
            _item = item;
        }

        public bool IsPath()
        {
            return _item is string;
        }

        public void SetCorrelationInfo(object item)
        {
            // Correlation is looked up from the item passed here, not from the stored item.
            _correlationInfo = _producer.CorrelationManager.GetCorrelation(item);
        }

        public void SetCustomTopic(string topic)
        {
            _topic = topic;
        }

        public void SetTarget(string target)
        {
            // Builds and caches the message now, so SetItem or SetCorrelationInfo called
            // afterwards no longer affect it.
            BuildMessage();
            _message!.AddTarget(target);
        }

        public async Task BuildAndSendToBucketAsync(CancellationToken cancellationToken)
        {
            // Always builds a fresh message, so targets added by SetTarget are not carried over; a
            // non-string item gives a null path.
            _message = new Message(Guid.NewGuid(), _item as string, MessageObjectLocation.Bucket, _correlationInfo ?? new());
            // An empty or unset topic falls back to the producer's default destination.
            if (string.IsNullOrEmpty(_topic))
                await _producer.SendMessageAsync(_message, cancellationToken);
            
            else
                await _producer.SendMessageAsync(_topic, _message, cancellationToken);
        }

        public async Task BuildAndSendAsync(CancellationToken cancellationToken)
        {
            BuildMessage();
            if (string.IsNullOrEmpty(_topic))
                await _producer.SendMessageAsync(_message!, cancellationToken);
            
            else
                await _producer.SendMessageAsync(_topic, _message!, cancellationToken);
        }

        private void BuildMessage()
        {
            _message ??= new Message(Guid.NewGuid(), _item!, _correlationInfo ?? new());
        }
    }
}

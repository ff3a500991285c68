/*
 * Fluent helpers over MessageBuilder. BuildMessage wraps a producer and an item in a new builder,
 * the setters forward to the builder and return it for chaining, and the two send methods finish
 * the chain.
 */
using Peldera.MessageAccessInfra.Abstractions;
using Peldera.MessageAccessInfra.Core;
using Peldera.MessageAccessInfra.Exceptions;

namespace Peldera.MessageAccessInfra.Extensions
{
    public static class ProducerExtensions
    {
        public static MessageBuilder BuildMessage(this IMessageProducer producer, object item)
        {
            var messageBuilder = new MessageBuilder(producer);
            messageBuilder.SetItem(item);

            return messageBuilder;
        }

        /// <summary>
        /// A string argument binds to this overload at compile time, so a path typed as object goes
        /// through the object overload instead.
        /// </summary>
        public static MessageBuilder BuildMessage(this IMessageProducer producer, string path)
        {
            var messageBuilder = new MessageBuilder(producer);
            messageBuilder.SetItem(path);

            return messageBuilder;
        }

        public static MessageBuilder SetCorrelationFrom(this MessageBuilder builder, object correlationItem)
        {
            builder.SetCorrelationInfo(correlationItem);
            return builder;
        }

        public static MessageBuilder SetTopic(this MessageBuilder builder, string topic)
        {
            builder.SetCustomTopic(topic);
            return builder;
        }

        public static MessageBuilder SetMessageTarget(this MessageBuilder builder, string target)
        {
            builder.SetTarget(target);
            return builder;
        }

        public static async Task SendToBucketAsync(this MessageBuilder builder, CancellationToken cancellationToken)
        {
            // Rejects builders whose IsPath check fails, throwing an InvalidPath
            // MessageAccessException before anything is sent.
            if(!builder.IsPath())
            {
                throw new MessageAccessException(MessageAccessError.InvalidPath, 
                                                    "An error occurred while sending the message to the bucket. The provided item is not a string.");
            }

            await builder.BuildAndSendToBucketAsync(cancellationToken);
        }
        /// <summary>
        /// A plain send with no check on the item's type, unlike SendToBucketAsync.
        /// </summary>
        public static async Task SendAsync(this MessageBuilder builder, CancellationToken cancellationToken)
        {
            await builder.BuildAndSendAsync(cancellationToken);
        }
    }
}

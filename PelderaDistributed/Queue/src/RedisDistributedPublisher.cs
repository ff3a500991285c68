/*
 * Publishes by appending to a Redis stream keyed by the message's full type name, under the field
 * RedisConsumerWorker reads.
 */
using System.Text.Json;
using Peldera.Distributed.Redis.Db;

namespace Peldera.Distributed.Queue
{
    /// <summary>
    /// Writes each message as JSON into one entry of its type's Redis stream.
    /// </summary>
    public class RedisDistributedPublisher : IDistributedPublisher
    {
        internal const string MessageField = "message";

        private readonly IRedisDatabaseProvider _databaseProvider;

        public RedisDistributedPublisher(IRedisDatabaseProvider databaseProvider)
        {
            _databaseProvider = databaseProvider;
        }

        internal static string StreamName(Type messageType) => messageType.FullName;

        public Task PublishAsync<TMessage>(TMessage message)
        {
            // typeof(TMessage) is the static type, so a subclass sent as its base lands on the
            // base's stream.
            return _databaseProvider.ConnectionMultiplexer.GetDatabase()
                .StreamAddAsync(StreamName(typeof(TMessage)), MessageField, JsonSerializer.Serialize(message));
        }
    }
}

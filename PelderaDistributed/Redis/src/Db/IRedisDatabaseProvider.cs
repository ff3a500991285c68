/*
 * Hands out the streams' Redis connection to the publisher and workers.
 */
using StackExchange.Redis;

namespace Peldera.Distributed.Redis.Db
{
    public interface IRedisDatabaseProvider
    {
        IConnectionMultiplexer ConnectionMultiplexer { get; }
    }
}

/*
 * Hands out the cache's Redis connection, separate from the streams' provider.
 */
using StackExchange.Redis;

namespace Peldera.Distributed.Cache.Redis.Db
{
    public interface IRedisCacheDatabaseProvider
    {
        IConnectionMultiplexer ConnectionMultiplexer { get; }
    }
}

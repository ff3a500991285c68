/*
 * Contract of a key-based item cache kept in S3, which S3StorageRegistrar binds to S3CacheService;
 * each operation comes as a pair, with and without an explicit bucket, and every overload takes a
 * cancellation token that has no default.
 */
#nullable enable
using System.Threading;
using System.Threading.Tasks;

namespace Peldera.Collectors.Storage.Abstractions
{
    /// <summary>
    /// JSON items by key; the overloads without a bucket use the configured CollectorStorageBucket.
    /// </summary>
    public interface IS3CacheService
    {
        Task DeleteAsync(string key, CancellationToken cancellationToken);

        Task DeleteAsync(string bucket, string key, CancellationToken cancellationToken);

        Task<TItem?> GetAsync<TItem>(string key, CancellationToken cancellationToken);

        Task<TItem?> GetAsync<TItem>(string bucket, string key, CancellationToken cancellationToken);

        Task SetAsync<TItem>(string key, TItem item, CancellationToken cancellationToken);

        Task SetAsync<TItem>(string bucket, string key, TItem item, CancellationToken cancellationToken);
    }
}

/*
 * Keeps a map from the Base64 SHA-512 of an item to the correlation the item was sent with, so a
 * later lookup of the same item gets that correlation back. Objects are keyed by hashing their
 * Json.NET serialization, and strings by hashing the text itself. After each insert, a pruning
 * pass runs under a one-slot semaphore: it trims the map once it reaches 5000 entries and drops
 * entries older than seven days. Lookups that miss return a fresh record with an empty id.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Peldera.Infra;
using Peldera.MessageAccessInfra.Abstractions;
using Peldera.MessageAccessInfra.Configuration;
using Newtonsoft.Json;

namespace Peldera.MessageAccessInfra.Core
{
    public sealed class CorrelationManager : ICorrelationManager
    {
        public readonly ConcurrentDictionary<string, CorrelationConcurrentInfo> Correlations;

        private readonly IMessageConfiguration _messageConfiguration;
        /// <summary>
        /// Lets only one pruning pass run at a time when inserts happen concurrently.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1);

        public CorrelationManager(IMessageConfiguration messageConfiguration)
        {
            Correlations = new ConcurrentDictionary<string, CorrelationConcurrentInfo>();
            _messageConfiguration = messageConfiguration;
        }

        public async Task SetCorrelation(string item, CorrelationInfo value)
        {
            // TryAdd keeps the first correlation stored for a key, so repeating the same item does
            // not overwrite it.
            Correlations.TryAdd(GetSha512(item), new CorrelationConcurrentInfo(value));
            await RemoveLast();
        }

        public async Task SetCorrelation<T>(T item, CorrelationInfo value)
        {
            Correlations.TryAdd(GetSha512(JsonConvert.SerializeObject(item)), new CorrelationConcurrentInfo(value));
            await RemoveLast();
        }

        /// <summary>
        /// Expects a key that is already hashed, unlike SetCorrelation(string), which hashes its
        /// argument.
        /// </summary>
        public CorrelationInfo GetCorrelation(string sha512)
        {
            if(Correlations.TryGetValue(sha512, out var correlationInfo))
                return correlationInfo;
            
            return new CorrelationInfo();
        }

        public CorrelationInfo GetCorrelation<T>(T item)
        {
            if(Correlations.TryGetValue(GetSha512(JsonConvert.SerializeObject(item)), out var result))
                return result;
            
            return new CorrelationInfo();
        }

        public CorrelationInfo GetCorrelation()
        {
            return new CorrelationInfo(Guid.NewGuid(), _messageConfiguration.ServiceName);
        }

        public CorrelationInfo SetServiceName(CorrelationInfo correlation)
        {
            correlation.SetSentFrom(_messageConfiguration.ServiceName);
            return correlation;
        }

        private async Task RemoveLast()
        {
            try
            {
                await _semaphore.WaitAsync();

                // This runs after the insert. At 5000 entries only the single oldest by InsertedAt
                // is removed, leaving 4999 before the age sweep.
                if(Correlations.Count >= 5000)
                {
                    var toRemove = Correlations.OrderBy(p => p.Value.InsertedAt).First();
                    Correlations.Remove(toRemove.Key, out _);
                }

                foreach(var item in Correlations.Where(p => (DateTimeOffset.Now - p.Value.InsertedAt).TotalDays >= 7))
                {
                    Correlations.Remove(item.Key, out _);
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }

        private static string GetSha512(string text)
        {
            // Blank text maps to an empty key, so all blank items share one entry.
            if(string.IsNullOrWhiteSpace(text))
                return string.Empty;

            return Convert.ToBase64String(Sha512(text));
        }

        private static byte[] Sha512(byte[] input)
        {
            Ensure.NotNull(nameof(input), input);

            using(var hash = SHA512.Create())
                return hash.ComputeHash(input);
        }

        private static byte[] Sha512(string text)
        {
            Ensure.NotNull(nameof(text), text);

            return Sha512(Encoding.UTF8.GetBytes(text));
        }
    }
}

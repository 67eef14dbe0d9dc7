/*
 * Stores each value in an IDistributedCache as UTF-8 JSON bytes written with the shared snake-case
 * options, and reads it back with the same options.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Options;
using System;
using System.Text;
using System.Text.Json;

namespace NorsaTia.Cache
{
    public class DistributedCache : ICache
    {
        private readonly IDistributedCache _cache;
        private readonly JsonSerializerOptions _options = SnakeCaseJsonOptions.Instance;
        public DistributedCache(IDistributedCache cache)
        {
            _cache = cache;
        }

        public bool ContainsKey(string key)
        {
            var value = _cache.Get(key);
            return value != null;
        }

        public T Get<T>(string key)
        {
            var value = _cache.Get(key);
            // A missing key yields default(T), such as 0 for int, so a miss looks like a stored
            // default unless ContainsKey is checked.
            return value == null ? default : JsonSerializer.Deserialize<T>(value, _options);
        }

        public void Set<T>(string key, T value, int seconds)
        {
            // Sliding expiration keeps the entry alive as long as it is read at least once within
            // each span of the given seconds.
            var cacheEntryOptions = new DistributedCacheEntryOptions()
                .SetSlidingExpiration(TimeSpan.FromSeconds(seconds));

            var json = JsonSerializer.Serialize(value, _options);
            var serializedValue = Encoding.UTF8.GetBytes(json);

            _cache.Set(key, serializedValue, cacheEntryOptions);
        }

        public void Remove(string key)
        {
            _cache.Remove(key);
        }
    }
}

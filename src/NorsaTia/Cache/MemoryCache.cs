/*
 * Keeps values as live objects in a process-local memory cache, with no serialization and nothing
 * shared between processes.
 */
using Microsoft.Extensions.Caching.Memory;
using System;

namespace NorsaTia.Cache
{
    public class MemoryCache : ICache
    {
        private readonly Microsoft.Extensions.Caching.Memory.MemoryCache _cache = new Microsoft.Extensions.Caching.Memory.MemoryCache(new MemoryCacheOptions());

        public bool ContainsKey(string key)
        {
            return _cache.TryGetValue(key, out _);
        }

        public T Get<T>(string key)
        {
            return _cache.Get<T>(key);
        }

        public void Set<T>(string key, T value, int seconds)
        {
            // Expiry here is absolute, so the entry ends the given seconds after Set even if it is
            // read.
            _cache.Set(key, value, DateTimeOffset.Now.AddSeconds(seconds));
        }

        public void Remove(string key)
        {
            _cache.Remove(key);
        }
    }
}

using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.Extensions.DependencyInjection;
using NorsaTia.Cache;
using StackExchange.Redis;
using Xunit;

namespace NorsaTia.Tests;

/// <summary>
/// The record includes a list so the Redis round trip shows that nested values survive
/// serialisation.
/// </summary>
public record CachedProbe(string Name, int Count, List<string> Tags);

[Collection(AppCollection.Name)]
public class CacheTests(AppFixture app)
{
    private const string Redis = "127.0.0.1:6379";

    [Fact]
    public void A_value_cached_in_memory_comes_back_until_removed()
    {
        var cache = app.Services.GetRequiredService<ICache>();
        Assert.IsType<MemoryCache>(cache);
        var key = "probe-" + Guid.NewGuid().ToString("N");
        var value = new CachedProbe("memory", 3, ["a", "b"]);

        cache.Set(key, value, 60);

        Assert.True(cache.ContainsKey(key));
        // Assert.Same shows the memory cache hands back the stored object itself, not a copy.
        Assert.Same(value, cache.Get<CachedProbe>(key));
        cache.Remove(key);
        Assert.False(cache.ContainsKey(key));
        // A missing key yields the default of the requested type, 0 for int.
        Assert.Equal(0, cache.Get<int>(key));
    }

    [Fact]
    public async Task A_value_cached_in_redis_comes_back_to_another_instance_until_removed()
    {
        await using var first = EventBusTests.BuildServices((s, c) => s.AddRedisCache(c), ("ConnectionStrings:Redis", Redis));
        await using var second = EventBusTests.BuildServices((s, c) => s.AddRedisCache(c), ("ConnectionStrings:Redis", Redis));
        var cache = first.GetRequiredService<ICache>();
        Assert.IsType<DistributedCache>(cache);
        var key = "probe-" + Guid.NewGuid().ToString("N");

        cache.Set(key, new CachedProbe("redis", 3, ["a", "b"]), 60);

        var other = second.GetRequiredService<ICache>();
        Assert.True(other.ContainsKey(key));
        var back = other.Get<CachedProbe>(key);
        // Over Redis the value comes back as a new instance, so its fields are compared by value.
        Assert.Equal(("redis", 3), (back.Name, back.Count));
        Assert.Equal(["a", "b"], back.Tags);
        other.Remove(key);
        Assert.False(cache.ContainsKey(key));
        // For a reference type, a missing key yields null.
        Assert.Null(cache.Get<CachedProbe>(key));
    }

    [Fact]
    public async Task With_redis_the_data_protection_keys_are_kept_in_redis_database_5()
    {
        await using var services = EventBusTests.BuildServices((s, c) => s.AddRedisCache(c), ("ConnectionStrings:Redis", Redis));
        var protector = services.GetRequiredService<IDataProtectionProvider>().CreateProtector("cache-tests");

        // Protecting a value makes the key manager create a key if none exists, so the key list
        // below is not empty.
        Assert.Equal("secret", protector.Unprotect(protector.Protect("secret")));

        await using var redis = await ConnectionMultiplexer.ConnectAsync(Redis);
        // The data protection entries in that list are joined into one string so each key id can
        // be searched as text.
        var stored = string.Join("\n", await redis.GetDatabase(5).ListRangeAsync("ASPNET-DataProtection"));
        var keys = services.GetRequiredService<IKeyManager>().GetAllKeys();
        Assert.NotEmpty(keys);
        // Every key the key manager knows must have its id in the stored entries, showing the keys
        // came from Redis and not a local store.
        Assert.All(keys, key => Assert.Contains(key.KeyId.ToString(), stored));
    }
}

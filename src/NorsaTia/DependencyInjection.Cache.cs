/*
 * Picks the ICache implementation from configuration: with no Redis connection string it uses the
 * in-memory cache, and otherwise the Redis-backed cache, with ASP.NET data protection keys also
 * kept in Redis.
 */
using NorsaTia.Cache;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;

namespace NorsaTia
{
    public static partial class DependencyInjection
    {
        public static IServiceCollection AddRedisCache(this IServiceCollection services, IConfiguration config)
        {
            var redisConnStr = config.GetConnectionString("Redis");

            if (string.IsNullOrWhiteSpace(redisConnStr))
            {
                services.AddSingleton<ICache, MemoryCache>();
            }
            else
            {
                // Connects during registration rather than on first use, and the data protection
                // key store reuses this connection.
                var redisClient = ConnectionMultiplexer.Connect(redisConnStr);
                services.AddStackExchangeRedisCache(options =>
                {
                    options.Configuration = redisConnStr;
                    // Prefix added to every cache key, so these entries stay apart from other data
                    // in the same Redis.
                    options.InstanceName = "norsatia";
                });

                services.AddDataProtection(options =>
                {
                    options.ApplicationDiscriminator = "norsatia";
                })
                .PersistKeysToStackExchangeRedis(() => redisClient.GetDatabase(5), "ASPNET-DataProtection");

                services.AddSingleton<ICache, DistributedCache>();
            }

            return services;
        }
    }
}

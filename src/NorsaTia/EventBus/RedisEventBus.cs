/*
 * Publishes events over Redis pub/sub as JSON, using one channel per event class full name. The
 * first publish of a type in this process subscribes the local IEventConsumer<T> services to that
 * channel before sending. As a result, consumers listen only in processes that have published that
 * type at least once.
 */
using NorsaTia.Events;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;
using System.Collections.Concurrent;
using System.Text.Json;

namespace NorsaTia.EventBus;

public class RedisEventBus : IEventBus
{
    private readonly ILogger<RedisEventBus> _logger;
    private readonly IServiceProvider _provider;
    private readonly IConnectionMultiplexer _redis;
    /// <summary>
    /// Static, so the record of subscribed channels and its lock are shared by every RedisEventBus
    /// instance in the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> subscribedChannels = new();
    private static readonly SemaphoreSlim subscribeLock = new(1, 1);

    public RedisEventBus(ILogger<RedisEventBus> logger, IServiceProvider provider)
    {
        _logger = logger;
        _provider = provider;
        _redis = provider.GetRequiredService<IConnectionMultiplexer>();
    }

    public async Task PublishAsync<T>(T @event, CancellationToken cancellationToken = default) where T : class, IIntegrationEvent
    {
        var subscriber = _redis.GetSubscriber();
        var key = @event.GetType().FullName;
        var channel = RedisChannel.Literal(key);
        // Double-checked: the unlocked check keeps later publishes cheap, and the re-check under
        // the lock stops two concurrent first publishers from subscribing the same consumers
        // twice, which would deliver each message twice.
        if (!subscribedChannels.ContainsKey(key))
        {
            await subscribeLock.WaitAsync(cancellationToken);
            try
            {
                if (!subscribedChannels.ContainsKey(key))
                {
                    // Subscribing happens before publishing, so the very first message already
                    // reaches the local consumers.
                    await SubscribeEventAsync<T>(subscriber, channel, cancellationToken);
                    subscribedChannels.TryAdd(key, true);
                }
            }
            finally
            {
                subscribeLock.Release();
            }
        }

        var messageJson = JsonSerializer.Serialize(@event);
        await subscriber.PublishAsync(channel, new RedisValue(messageJson));
    }

    private async Task SubscribeEventAsync<T>(ISubscriber subscriber, RedisChannel channel, CancellationToken cancellationToken) where T : class, IIntegrationEvent
    {
        _logger.LogInformation(">>> register redis event: {@name}", typeof(T).FullName);

        var consumers = _provider.GetServices<IEventConsumer<T>>();
        foreach (var con in consumers)
        {
            // One subscription per consumer, each deserializing the message on its own; a consumer
            // exception is logged and not rethrown.
            await subscriber.SubscribeAsync(channel, async (_, msg) =>
            {
                var message = JsonSerializer.Deserialize<T>((string)msg);
                try
                {
                    await con.ConsumeAsync(message, cancellationToken);
                }
                catch (Exception e)
                {
                    _logger.LogError("Redis event consumption exception: {@ex}", e);
                }
            });
        }
    }
}

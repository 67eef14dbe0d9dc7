/*
 * Sends server-sent events through Redis pub/sub so that every instance subscribed to the channels
 * reaches its own connected clients. The send methods never write to clients themselves. They wrap
 * the event and a category in a RedisSSEMessage, serialize it and publish it on one of three
 * channels. The constructor subscribes to the same channels, so even this instance's clients are
 * served only after the message comes back from Redis.
 */
using NorsaTia.Infrastructure;
using NorsaTia.Infrastructure.Extensions;
using Lib.AspNetCore.ServerSentEvents;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using StackExchange.Redis;
using System.Text.Json;

namespace NorsaTia.ServerSentEvents;

public class RedisSSEService : ServerSentEventsService, ISSEService
{
    private readonly ILogger<RedisSSEService> _logger;

    /// <summary>
    /// Each channel decides how the category is used: a user id for the user channel, a group name
    /// for the group channel, and no use at all on the type channel.
    /// </summary>
    private const string SSE_TYPE_CHANNEL = "redis_type_channel";
    private const string SSE_USER_CHANNEL = "redis_user_channel";
    private const string SSE_GROUP_CHANNEL = "redis_group_channel";

    readonly IConnectionMultiplexer _redis;

    public RedisSSEService(IOptions<ServerSentEventsServiceOptions<ServerSentEventsService>> options,
        ILogger<RedisSSEService> logger, IConnectionMultiplexer redis)
        : base(
            options.ToBaseServerSentEventsServiceOptions()
        )
    {
        _logger = logger;
        _redis = redis;

        // The subscriptions are made in the constructor, so each instance listens as soon as it is
        // built.
        var subscriber = _redis.GetSubscriber();
        // user
        subscriber.Subscribe(RedisChannel.Pattern(SSE_USER_CHANNEL), (_, message) =>
        {
            // The handler starts the delivery on the thread pool and returns without waiting for
            // it.
            Task.Run(async () =>
            {
                var sseMessage = GetMessage(message);
                // A message that deserializes to null is dropped.
                if (sseMessage == null) return;

                await SendEventAsync(sseMessage.SSEEvent,
                    client => client?.User?.GetUserId() == sseMessage.Category);
            });
        });
        // group
        subscriber.Subscribe(RedisChannel.Pattern(SSE_GROUP_CHANNEL), (_, message) =>
        {
            Task.Run(async () =>
            {
                var sseMessage = GetMessage(message);
                if (sseMessage == null) return;

                // Only the first data item is sent; SendGroupAsync always puts the message in a
                // one-item array.
                await SendEventAsync(sseMessage.Category, sseMessage.SSEEvent.Data[0]);
            });
        });
        // type
        subscriber.Subscribe(RedisChannel.Pattern(SSE_TYPE_CHANNEL), (_, message) =>
        {
            Task.Run(async () =>
            {
                var sseMessage = GetMessage(message);
                if (sseMessage == null) return;

                // Type-channel events go to every client of this instance.
                await SendEventAsync(sseMessage.SSEEvent);
            });
        });
    }

    public async Task SendAsync(string type, params string[] data)
    {
        _logger.LogDebug("Send SSE Message: {type} / {@data}", type, data);

        var sseMessage = new RedisSSEMessage(
            new ServerSentEvent
            {
                Id = DateTime.Now.ToString("yyyyMMddHHmmssfff"),
                Type = type,
                Data = data
            }, type
        );

        var subscriber = _redis.GetSubscriber();
        await subscriber.PublishAsync(RedisChannel.Pattern(SSE_TYPE_CHANNEL), sseMessage.ToJson());
    }

    public async Task SendGroupAsync(string group, string message)
    {
        _logger.LogInformation("Send Group SSE {group}/ {@data}", group, message);

        var subscriber = _redis.GetSubscriber();
        // The group name is used as both the event Type and the category.
        var sseMessage = new RedisSSEMessage(
            new ServerSentEvent
            {
                Id = DateTime.Now.ToString("yyyyMMddHHmmssfff"),
                Type = group,
                Data = [message]
            }, group
        );

        await subscriber.PublishAsync(RedisChannel.Pattern(SSE_GROUP_CHANNEL), sseMessage.ToJson());
    }

    public async Task SendUserAsync(string userId, string type, params string[] data)
    {
        _logger.LogInformation("Send User SSE {userId}: {type} / {@data}", userId, type, data);

        var subscriber = _redis.GetSubscriber();
        var sseMessage = new RedisSSEMessage(
            new ServerSentEvent
            {
                Id = DateTime.Now.ToString("yyyyMMddHHmmssfff"),
                Type = type,
                Data = data
            }, userId
        );

        await subscriber.PublishAsync(RedisChannel.Pattern(SSE_USER_CHANNEL), sseMessage.ToJson());
    }

    private static RedisSSEMessage? GetMessage(RedisValue value)
    {
        // Uses snake-case JSON options, so the published JSON must use the same naming or the
        // fields will not bind.
        return JsonSerializer.Deserialize<RedisSSEMessage>(value.ToString(), SnakeCaseJsonOptions.Instance);
    }
}

/// <summary>
/// Carries an event over Redis together with the category that picks which clients receive it.
/// </summary>
public record RedisSSEMessage(ServerSentEvent SSEEvent, string Category);

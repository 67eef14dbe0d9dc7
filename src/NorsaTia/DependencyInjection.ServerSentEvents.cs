/*
 * Registers and maps the server-sent events endpoint, choosing a local or a Redis-backed event
 * service depending on whether a Redis connection string is configured. AddSSE sets the connect
 * and disconnect callbacks, registers ISSEService with the chosen implementation and enables
 * compression for the event-stream content type. UseSSE then maps /api/sse to the matching
 * concrete service. Both methods read the same connection string, so AddSSE must run during
 * service registration and UseSSE during pipeline setup with the same configuration, or the mapped
 * service type would not be the one registered.
 */
using NorsaTia.Infrastructure;
using NorsaTia.ServerSentEvents;
using Lib.AspNetCore.ServerSentEvents;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.DependencyInjection;
using SharpGrip.FluentValidation.AutoValidation.Mvc.Extensions;
using SharpGrip.FluentValidation.AutoValidation.Mvc.Interceptors;
using StackExchange.Redis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorsaTia;

public static partial class DependencyInjection
{
    public static void AddSSE(this IServiceCollection services, IConfiguration config)
    {
        _ = services.AddServerSentEvents(options =>
        {
            // Reconnect interval in milliseconds sent to clients, so a dropped connection is
            // retried after 5 seconds.
            options.ReconnectInterval = 5000;
            options.OnClientConnected = (sse, args) =>
            {
                ILogger logger = args.Request.HttpContext.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("IServerSentEventsService");
                // The group comes from the query string, e.g. /api/sse?group=orders puts the
                // client in group orders; without a group parameter the value is empty and no
                // group is joined.
                string group = args.Request.Query.ContainsKey("group") ? args.Request.Query["group"].ToString() : "";
                logger.LogDebug("SSE add user {userId} to group {group}", args.Request.HttpContext.User.GetUserId(), group);
                if (group.Length > 0)
                {
                    sse.AddToGroup(group, args.Client);
                }
            };
            options.OnClientDisconnected = (_, args) =>
            {
                // A logger is resolved from the request's services on each event, since the
                // options are built before any provider exists.
                ILogger logger = args.Request.HttpContext.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("IServerSentEventsService");
                logger.LogDebug("SSE disconnected: {@client}", args.Client);
            };
        });

        //检查Redis是否启用
        string? redisConnStr = config.GetConnectionString("Redis");
        // With no Redis connection string the local service is used; otherwise the Redis-backed
        // one.
        if (string.IsNullOrWhiteSpace(redisConnStr))
        {
            _ = services.AddServerSentEvents<ISSEService, LocalSSEService>();
        }
        else
        {
            // The multiplexer is registered through a factory, so the Redis connection is opened
            // on first resolution rather than here, and a failing connect surfaces at that point.
            _ = services.AddSingleton<IConnectionMultiplexer>((provider) =>
            {
                ILogger logger = provider.GetRequiredService<ILoggerFactory>().CreateLogger("IConnectionMultiplexer");
                logger.LogInformation("Connecting to Redis");
                return ConnectionMultiplexer.Connect(redisConnStr);
            });
            _ = services.AddServerSentEvents<ISSEService, RedisSSEService>();

        }

        _ = services.AddResponseCompression(options =>
        {
            // Keeps the default compressible types and adds text/event-stream so event responses
            // are compressed too.
            options.MimeTypes = ResponseCompressionDefaults.MimeTypes.Concat(["text/event-stream"]);
        });
    }
    public static void UseSSE(this IApplicationBuilder app, IConfiguration config)
    {
        string? redisConnStr = config.GetConnectionString("Redis");
        //检查Redis是否启用
        if (string.IsNullOrWhiteSpace(redisConnStr))
        { 
            // The concrete type mapped here must match the one registered in AddSSE for the same
            // connection string.
            _ = app.MapServerSentEvents<LocalSSEService>("/api/sse", new ServerSentEventsOptions
            {
                Authorization = ServerSentEventsAuthorization.Default,
                OnPrepareAccept = (response) =>
                {
                    // no-cache stops caching of the stream and X-Accel-Buffering: no asks an nginx
                    // proxy not to buffer it, so events reach the client as they are written.
                    response.Headers.Append("Cache-Control", "no-cache");
                    response.Headers.Append("X-Accel-Buffering", "no");
                }
            });
        }
        else
        {
            _ = app.MapServerSentEvents<RedisSSEService>("/api/sse", new ServerSentEventsOptions
            {
                Authorization = ServerSentEventsAuthorization.Default,
                OnPrepareAccept = (response) =>
                {
                    response.Headers.Append("Cache-Control", "no-cache");
                    response.Headers.Append("X-Accel-Buffering", "no");
                }
            });
        }
    }
}

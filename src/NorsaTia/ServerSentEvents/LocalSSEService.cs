/*
 * Sends server-sent events straight to clients of this process only: to every client, to a named
 * group, or to the clients whose user id matches.
 */
using NorsaTia.Infrastructure;
using Lib.AspNetCore.ServerSentEvents;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorsaTia.ServerSentEvents;

public class LocalSSEService : ServerSentEventsService, ISSEService
{
    private ILogger<LocalSSEService> _logger;

    public LocalSSEService(IOptions<ServerSentEventsServiceOptions<ServerSentEventsService>> options,
        ILogger<LocalSSEService> logger) : base(options)
    {
        _logger = logger;
    }

    public async Task SendAsync(string type, params string[] data)
    {
        _logger.LogInformation("Sending SSE message to all clients: {type} / {@data}", type, data);

        // The event Id is the local time down to the millisecond, so two events in the same
        // millisecond get the same Id.
        await SendEventAsync(new ServerSentEvent
        {
            Id = DateTime.Now.ToString("yyyyMMddHHmmssfff"),
            Type = type,
            Data = data
        });
    }

    public async Task SendGroupAsync(string group, string message)
    {
        _logger.LogInformation("Sending SSE message to {group}: {message}", group, message);

        // Sends the message text through the base service's group overload without a type or Id.
        await SendEventAsync(group, message);
    }

    public async Task SendUserAsync(string userId, string type, params string[] data)
    {
        _logger.LogInformation("Sending SSE message to {userId}: {type} / {@data}", userId, type, data);

        // Only clients whose user id equals userId get the event; a null client is skipped because
        // the test yields null, which never equals a string id.
        await SendEventAsync(new ServerSentEvent
        {
            Id = DateTime.Now.ToString("yyyyMMddHHmmssfff"),
            Type = type,
            Data = data
        }, client => client?.User.GetUserId() == userId);
    }
}

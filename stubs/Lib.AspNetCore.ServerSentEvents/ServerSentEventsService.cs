// Stand-in for the Lib.AspNetCore.ServerSentEvents package (Server-Sent Events for ASP.NET Core), which is not served here.
// It holds only the members NorsaTia calls: the event, the client, the service with its groups, and their options.
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace Lib.AspNetCore.ServerSentEvents;

/// <summary>One event as it goes on the wire: <c>id:</c>, <c>event:</c> and one <c>data:</c> line per line of data.</summary>
public class ServerSentEvent
{
    public string? Id { get; set; }

    public string? Type { get; set; }

    public IList<string>? Data { get; set; }

    internal static byte[] Encode(ServerSentEvent serverSentEvent)
    {
        var text = new StringBuilder();
        if (serverSentEvent.Id is not null)
        {
            AppendField(text, "id", serverSentEvent.Id);
        }

        if (!string.IsNullOrEmpty(serverSentEvent.Type))
        {
            AppendField(text, "event", serverSentEvent.Type);
        }

        if (serverSentEvent.Data is not null)
        {
            foreach (string item in serverSentEvent.Data)
            {
                // A line break inside an item starts a new data line; the receiver joins them back with '\n'.
                foreach (string line in SplitLines(item ?? string.Empty))
                {
                    text.Append("data: ").Append(line).Append('\n');
                }
            }
        }

        text.Append('\n');
        return Encoding.UTF8.GetBytes(text.ToString());
    }

    // id and event are single-line fields: a line break would end the field early, so it is dropped.
    private static void AppendField(StringBuilder text, string name, string value) =>
        text.Append(name).Append(": ").Append(value.Replace("\r", string.Empty).Replace("\n", string.Empty)).Append('\n');

    private static string[] SplitLines(string value) =>
        value.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
}

/// <summary>A connected client of a <see cref="IServerSentEventsService"/>.</summary>
public interface IServerSentEventsClient
{
    Guid Id { get; }

    ClaimsPrincipal User { get; }
}

internal sealed class ServerSentEventsClient : IServerSentEventsClient
{
    private readonly HttpResponse _response;
    private readonly CancellationToken _aborted;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private bool _connected = true;

    internal ServerSentEventsClient(ClaimsPrincipal user, HttpResponse response, CancellationToken aborted)
    {
        User = user;
        _response = response;
        _aborted = aborted;
    }

    public Guid Id { get; } = Guid.NewGuid();

    public ClaimsPrincipal User { get; }

    // Writes are serialised per client; a client that fails a write is taken as gone and gets nothing more.
    internal async Task SendAsync(byte[] payload)
    {
        await _writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_connected || _aborted.IsCancellationRequested)
            {
                return;
            }

            await _response.Body.WriteAsync(payload, _aborted).ConfigureAwait(false);
            await _response.Body.FlushAsync(_aborted).ConfigureAwait(false);
        }
        catch (Exception)
        {
            _connected = false;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    // After this returns no write touches the response any more, so the request may end.
    internal async Task DisconnectAsync()
    {
        await _writeLock.WaitAsync().ConfigureAwait(false);
        _connected = false;
        _writeLock.Release();
    }
}

/// <summary>Arguments of <see cref="ServerSentEventsServiceOptions{TServerSentEventsService}.OnClientConnected"/>.</summary>
public class ServerSentEventsClientConnectedArgs
{
    public ServerSentEventsClientConnectedArgs(HttpRequest request, IServerSentEventsClient client)
    {
        Request = request;
        Client = client;
    }

    public HttpRequest Request { get; }

    public IServerSentEventsClient Client { get; }
}

/// <summary>Arguments of <see cref="ServerSentEventsServiceOptions{TServerSentEventsService}.OnClientDisconnected"/>.</summary>
public class ServerSentEventsClientDisconnectedArgs
{
    public ServerSentEventsClientDisconnectedArgs(HttpRequest request, IServerSentEventsClient client)
    {
        Request = request;
        Client = client;
    }

    public HttpRequest Request { get; }

    public IServerSentEventsClient Client { get; }
}

/// <summary>Options of a <see cref="ServerSentEventsService"/>.</summary>
public class ServerSentEventsServiceOptions<TServerSentEventsService>
    where TServerSentEventsService : ServerSentEventsService
{
    /// <summary>Milliseconds the browser waits before it reconnects (sent as <c>retry:</c> when a client connects).</summary>
    public uint? ReconnectInterval { get; set; }

    public Action<IServerSentEventsService, ServerSentEventsClientConnectedArgs>? OnClientConnected { get; set; }

    public Action<IServerSentEventsService, ServerSentEventsClientDisconnectedArgs>? OnClientDisconnected { get; set; }
}

public static class ServerSentEventsServiceOptionsExtensions
{
    /// <summary>The same options, typed for the <see cref="ServerSentEventsService"/> base constructor.</summary>
    public static IOptions<ServerSentEventsServiceOptions<ServerSentEventsService>> ToBaseServerSentEventsServiceOptions<TServerSentEventsService>(
        this IOptions<ServerSentEventsServiceOptions<TServerSentEventsService>> options)
        where TServerSentEventsService : ServerSentEventsService
    {
        ArgumentNullException.ThrowIfNull(options);
        ServerSentEventsServiceOptions<TServerSentEventsService> value = options.Value;
        return Options.Create(new ServerSentEventsServiceOptions<ServerSentEventsService>
        {
            ReconnectInterval = value.ReconnectInterval,
            OnClientConnected = value.OnClientConnected,
            OnClientDisconnected = value.OnClientDisconnected,
        });
    }
}

/// <summary>Sends events to the clients connected through <c>MapServerSentEvents</c>.</summary>
public interface IServerSentEventsService
{
    /// <summary>Sends the event to every connected client.</summary>
    Task SendEventAsync(ServerSentEvent serverSentEvent);

    /// <summary>Sends the event to the connected clients the predicate accepts.</summary>
    Task SendEventAsync(ServerSentEvent serverSentEvent, Func<IServerSentEventsClient, bool> clientPredicate);

    /// <summary>Sends the text, as the data of an unnamed event, to the members of the group.</summary>
    Task SendEventAsync(string groupName, string text);

    /// <summary>Adds a connected client to a named group; it leaves every group when it disconnects.</summary>
    void AddToGroup(string groupName, IServerSentEventsClient client);
}

public class ServerSentEventsService : IServerSentEventsService
{
    private readonly ConcurrentDictionary<Guid, ServerSentEventsClient> _clients = new();
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, ServerSentEventsClient>> _groups = new(StringComparer.Ordinal);
    private readonly object _groupsLock = new();

    public ServerSentEventsService()
    {
    }

    public ServerSentEventsService(IOptions<ServerSentEventsServiceOptions<ServerSentEventsService>> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        Options = options.Value;
    }

    // Null when built with the parameterless constructor: the endpoint then uses the options registered for the type.
    internal ServerSentEventsServiceOptions<ServerSentEventsService>? Options { get; }

    public virtual Task SendEventAsync(ServerSentEvent serverSentEvent)
    {
        ArgumentNullException.ThrowIfNull(serverSentEvent);
        return SendAsync(_clients.Values, ServerSentEvent.Encode(serverSentEvent));
    }

    public virtual Task SendEventAsync(ServerSentEvent serverSentEvent, Func<IServerSentEventsClient, bool> clientPredicate)
    {
        ArgumentNullException.ThrowIfNull(serverSentEvent);
        ArgumentNullException.ThrowIfNull(clientPredicate);
        return SendAsync(_clients.Values.Where(client => clientPredicate(client)), ServerSentEvent.Encode(serverSentEvent));
    }

    public virtual Task SendEventAsync(string groupName, string text)
    {
        ArgumentNullException.ThrowIfNull(groupName);
        if (!_groups.TryGetValue(groupName, out var members))
        {
            return Task.CompletedTask;
        }

        return SendAsync(members.Values, ServerSentEvent.Encode(new ServerSentEvent { Data = [text ?? string.Empty] }));
    }

    public virtual void AddToGroup(string groupName, IServerSentEventsClient client)
    {
        ArgumentNullException.ThrowIfNull(groupName);
        ArgumentNullException.ThrowIfNull(client);
        lock (_groupsLock)
        {
            if (!_clients.TryGetValue(client.Id, out var connected))
            {
                // Not (or no longer) connected to this service: there is nothing to deliver to.
                return;
            }

            _groups.GetOrAdd(groupName, _ => new ConcurrentDictionary<Guid, ServerSentEventsClient>())[connected.Id] = connected;
        }
    }

    internal void AddClient(ServerSentEventsClient client) => _clients[client.Id] = client;

    internal void RemoveClient(ServerSentEventsClient client)
    {
        lock (_groupsLock)
        {
            _clients.TryRemove(client.Id, out _);
            foreach (var (name, members) in _groups)
            {
                if (members.TryRemove(client.Id, out _) && members.IsEmpty)
                {
                    _groups.TryRemove(name, out _);
                }
            }
        }
    }

    private static Task SendAsync(IEnumerable<ServerSentEventsClient> clients, byte[] payload) =>
        Task.WhenAll(clients.ToList().Select(client => client.SendAsync(payload)));
}

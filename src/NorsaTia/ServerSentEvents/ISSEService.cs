using Lib.AspNetCore.ServerSentEvents;

namespace NorsaTia.ServerSentEvents;

/// <summary>
/// Extends the library service, so its members are reachable through this interface. params arrays
/// let callers pass data items one by one; passing none gives an empty array.
/// </summary>
public interface ISSEService : IServerSentEventsService
{
    /// <summary>
    /// Send a message to notifications channel
    /// </summary>
    Task SendAsync(string type, params string[] data);

    /// <summary>
    /// Send a message to a group
    /// </summary>
    Task SendGroupAsync(string group, string message);

    /// <summary>
    /// Send a message to a client
    /// </summary>
    Task SendUserAsync(string userId, string type, params string[] data);
}

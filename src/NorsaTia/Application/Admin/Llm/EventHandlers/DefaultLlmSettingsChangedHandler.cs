/*
 * Drops the cached LLM provider settings whenever a default-settings change is published, so later
 * reads of that key miss the cache.
 */
using NorsaTia.Cache;

namespace NorsaTia.Application.Admin.Llm.EventHandlers;

public class DefaultLlmSettingsChangedHandler : INotificationHandler<DefaultLlmSettingsChangedEvent>
{
    private readonly ICache _cache;
    public DefaultLlmSettingsChangedHandler(ICache cache)
    {
        _cache = cache;
    }
    public Task Handle(DefaultLlmSettingsChangedEvent notification, CancellationToken cancellationToken)
    {
        // The same entry is cleared whatever ModelId or AppId the event carries.
        string cacheKey = "LlmProviderSettings";
        _cache.Remove(cacheKey);
        return Task.CompletedTask;
    }
}

public class DefaultLlmSettingsChangedEvent : INotification
{
    public string ModelId { get; set; }

    public string AppId { get; set; }
}

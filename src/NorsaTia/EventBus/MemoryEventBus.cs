/*
 * Delivers an event in-process by resolving the registered IEventConsumer<T> services and awaiting
 * each in turn, so publishing finishes only after they have all run.
 */
using NorsaTia.Events;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace NorsaTia.EventBus;

public class MemoryEventBus : IEventBus
{
    private readonly ILogger<MemoryEventBus> _logger;
    private readonly IServiceProvider _provider;

    public MemoryEventBus(ILogger<MemoryEventBus> logger, IServiceProvider provider)
    {
        _logger = logger;
        _provider = provider;
    }

    public async Task PublishAsync<T>(T @event, CancellationToken cancellationToken = default) where T : class, IIntegrationEvent
    {
        _logger.LogInformation("Send memory notification event: {@event}", @event);

        // Lookup uses the static type T; with no consumers registered, nothing runs. A failing
        // consumer is logged and swallowed so the rest still run.
        var consumers = _provider.GetServices<IEventConsumer<T>>();
        foreach (var con in consumers)
        {
            try
            {
                await con.ConsumeAsync(@event, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError("Memory event consumption exception: {@ex}", ex);
            }
        }
    }
}

using NorsaTia.Events;

namespace NorsaTia.EventBus;

/// <summary>
/// Handles an integration event delivered by the event bus.
/// </summary>
public interface IEventConsumer<in T> where T : IIntegrationEvent
{
    Task ConsumeAsync(T @event, CancellationToken cancellationToken = default);
}

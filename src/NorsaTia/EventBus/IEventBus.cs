/*
 * Publish contract shared by the memory, Redis and RabbitMQ buses.
 */
using NorsaTia.Events;

namespace NorsaTia.EventBus;

public interface IEventBus
{
    Task PublishAsync<T>(T @event, CancellationToken cancellationToken = default) where T : class, IIntegrationEvent;
}

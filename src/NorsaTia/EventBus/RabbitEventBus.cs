/*
 * Publishes events to RabbitMQ through EasyNetQ's pub/sub API; consumers are attached separately
 * by RabbitWorkerService.
 */
using NorsaTia.Events;
using EasyNetQ;
using Microsoft.Extensions.Logging;

namespace NorsaTia.EventBus;

public class RabbitMQEventBus : IEventBus
{
    private readonly IBus _bus;
    private readonly ILogger<RabbitMQEventBus> _logger;

    public RabbitMQEventBus(IBus bus, ILogger<RabbitMQEventBus> logger)
    {
        _bus = bus;
        _logger = logger;
    }

    public Task PublishAsync<T>(T @event, CancellationToken cancellationToken = default) where T : class, IIntegrationEvent
    {
        _logger.LogInformation("send rabbitmq event: {@event}", @event);

        // Passing the runtime type makes EasyNetQ route by the event's actual class rather than by
        // T.
        return _bus.PubSub.PublishAsync(@event, @event.GetType(), cancellationToken);
    }
}

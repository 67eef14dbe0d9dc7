/*
 * Receives each RabbitMQ message from EasyNetQ's auto-subscriber and runs the matching consumer
 * inside a fresh DI scope, so scoped services live for one message. When the consumer throws, the
 * failure is published as an EventConsumeErrorEvent through the configured IEventBus and then
 * logged. The exception is not rethrown to EasyNetQ.
 */
using NorsaTia.EventBus;
using NorsaTia.Events;
using EasyNetQ;
using EasyNetQ.AutoSubscribe;
using IEventBus = NorsaTia.EventBus.IEventBus;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace NorsaTia.HostServices;

public class RabbitMessageDispatcher : IAutoSubscriberMessageDispatcher
{
    private readonly IServiceProvider _provider;
    private readonly ILogger<RabbitMessageDispatcher> _logger;
    /// <summary>
    /// Resolved once from the root provider and reused for every failure report.
    /// </summary>
    private readonly IEventBus _bus;

    public RabbitMessageDispatcher(IServiceProvider provider)
    {
        _provider = provider;
        _logger = GetService<ILogger<RabbitMessageDispatcher>>(_provider);
        _bus = GetService<IEventBus>(_provider);
    }

    void IAutoSubscriberMessageDispatcher.Dispatch<TMessage, TConsumer>(TMessage message, CancellationToken cancellationToken)
    {
        using var scope = _provider.CreateScope();
        var consumer = GetService<TConsumer>(scope.ServiceProvider);
        if (consumer is null)
        {
            _logger.LogWarning("Event consumer {consumer} is not registered ...", nameof(TConsumer));
            return;
        }

        try
        {
            consumer.Consume(message, cancellationToken);
        }
        catch (Exception ex)
        {
            var consumerName = consumer.GetType().Name;
            // Blocks on the publish because this dispatch method is synchronous; if publishing the
            // error event itself throws, that exception leaves the method and the log line below
            // is skipped.
            _bus.PublishAsync(new EventConsumeErrorEvent
            {
                Consumer = consumerName,
                Type = "rabbitmq",
                Message = message,
                Details = ex
            }, cancellationToken).Wait(cancellationToken);

            _logger.LogError("RabbitMQ event consumption exception: {@ex}", ex);
        }
    }

    async Task IAutoSubscriberMessageDispatcher.DispatchAsync<TMessage, TConsumer>(TMessage message, CancellationToken cancellationToken)
    {
        await using var scope = _provider.CreateAsyncScope();
        var consumer = GetService<TConsumer>(scope.ServiceProvider);
        if (consumer is null)
        {
            _logger.LogWarning("Event consumer {consumer} is not registered ...", nameof(TConsumer));
            return;
        }

        try
        {
            await consumer.ConsumeAsync(message, cancellationToken);
        }
        catch (Exception ex)
        {
            var consumerName = consumer.GetType().Name;
            // Same failure handling as the synchronous path, but awaited; the original message
            // object is embedded whole in the error event.
            await _bus.PublishAsync(new EventConsumeErrorEvent
            {
                Consumer = consumerName,
                Type = "rabbitmq",
                Message = message,
                Details = ex
            }, cancellationToken);

            _logger.LogError("RabbitMQ event consumption exception: {@ex}", ex);
        }
    }

    private static T GetService<T>(IServiceProvider provider)
    {
        // Returns the registered service, or else constructs the type with constructor injection
        // from the given provider.
        return ActivatorUtilities.GetServiceOrCreateInstance<T>(provider);
    }
}

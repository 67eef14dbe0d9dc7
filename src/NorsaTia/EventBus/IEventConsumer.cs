using NorsaTia.Events;
using EasyNetQ.AutoSubscribe;

namespace NorsaTia.EventBus;

/// <summary>
/// Handles an integration event delivered by the event bus: its member is <c>ConsumeAsync(T, CancellationToken)</c>.
/// It is EasyNetQ's <see cref="IConsumeAsync{T}"/>, so the RabbitMQ auto-subscriber finds the same consumers.
/// </summary>
public interface IEventConsumer<in T> : IConsumeAsync<T> where T : class, IIntegrationEvent
{
}

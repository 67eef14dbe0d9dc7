/*
 * Declares an event published through MediatR that carries its own id and creation time.
 */
using MediatR;

namespace NorsaTia.Events;

public interface IIntegrationEvent : INotification
{
    Guid EventId { get; }

    DateTime EventCreationDate { get; }
}

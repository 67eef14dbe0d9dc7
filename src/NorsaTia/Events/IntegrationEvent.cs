/*
 * Gives each integration event a new GUID and a local-time creation stamp.
 */
using MediatR;

namespace NorsaTia.Events;

public class IntegrationEvent : IIntegrationEvent
{
    public Guid EventId { get; } = Guid.NewGuid();
    public DateTime EventCreationDate { get; } = DateTime.Now;
}

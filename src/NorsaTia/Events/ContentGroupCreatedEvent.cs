/*
 * Carries Id and UserId strings; the bus routes it by class.
 */
namespace NorsaTia.Events;

public class ContentGroupCreatedEvent : IntegrationEvent
{
    public string Id { get; set; }

    public string UserId { get; set; }
}

/*
 * Carries ChatId and UserId strings; the bus routes it by class.
 */
namespace NorsaTia.Events;

public class ChatDeletedEvent : IntegrationEvent
{
    public string ChatId { get; set; }

    public string UserId { get; set; }
}

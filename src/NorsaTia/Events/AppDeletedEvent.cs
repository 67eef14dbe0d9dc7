/*
 * Carries AppId and UserId strings; the bus routes it by class.
 */
namespace NorsaTia.Events;

public class AppDeletedEvent : IntegrationEvent
{
    public string AppId { get; set; }

    public string UserId { get; set; }
}

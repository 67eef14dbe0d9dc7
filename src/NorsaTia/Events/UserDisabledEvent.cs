/*
 * Carries CreatedBy and UserId strings; the bus routes it by class.
 */
namespace NorsaTia.Events;

public class UserDisabledEvent : IntegrationEvent
{
    public string CreatedBy { get; set; }

    public string UserId { get; set; }
}

/*
 * Carries UserId and CreatedBy strings; the bus routes it by class.
 */
namespace NorsaTia.Events
{
    public class UserCreatedEvent : IntegrationEvent
    {
        public string UserId { get; set; }

        public string CreatedBy { get; set; }
    }
}

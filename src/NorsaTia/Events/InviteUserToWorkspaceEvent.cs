/*
 * Event payload with a numeric invitation id plus workspace, user, name, email, inviter and code
 * strings, all with public setters for JSON deserialization.
 */
namespace NorsaTia.Events
{
    public class InviteUserToWorkspaceEvent : IntegrationEvent
    {
        public int InvitationId { get; set; }

        public string WorkspaceId { get; set; }

        public string UserId { get; set; }

        public string Name { get; set; }

        public string Email { get; set; }

        public string InviterId { get; set; }

        public string Code { get; set; }

    }
}

/*
 * Integration events for the creation, update and deletion of a workspace. Each carries the
 * workspace id and a user id as required properties.
 */
using NorsaTia.Events;

namespace NorsaTia.Application.Workspaces.Events;

public class WorkspaceCreatedEvent : IntegrationEvent
{
   public required string Id { get; set; }
   public required string UserId { get; set; }
}

public class WorkspaceUpdatedEvent : IntegrationEvent
{
   public required string Id { get; set; }
    public required string UserId { get; set; }
}

public class WorkspaceDeletedEvent : IntegrationEvent
{
   public required string Id { get; set; }
   public required string UserId { get; set; }
}

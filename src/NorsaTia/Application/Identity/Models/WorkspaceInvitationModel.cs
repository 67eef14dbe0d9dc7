/*
 * Shape of a workspace invitation addressed to an email, with optional workspace description and
 * avatar; the other strings must be set on creation.
 */
namespace NorsaTia.Application.Identity.Models;

public class WorkspaceInvitationModel
{
    public int Id { get; set; }

    public required string WorkspaceId { get; set; }

    public required string WorkspaceName { get; set; }

    public string? WorkspaceDescription { get; set; }

    public string? WorkspaceAvatar { get; set; }

    public required string Email { get; set; }

    public required string Code { get; set; }

    public required string Name { get; set; }
}

/*
 * Carries an authenticated user's identity, account state flags, role and permission arrays and
 * current workspace. UserId is required at creation, and all three arrays default to empty rather
 * than null.
 */
using GenderType = NorsaTia.Infrastructure.GenderType;

namespace NorsaTia.Infrastructure.Identity;

public class AuthenticatedUserModel
{
    public required string UserId { get; set; }

    public string? Account { get; set; }

    public string? DisplayName { get; set; }

    public string? AvatarUrl { get; set; }

    public GenderType Gender { get; set; }

    public bool IsDisabled { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsActivated { get; set; }

    public string[] SystemRoles { get; set; } = [];

    public string[] WorkspaceRoles { get; set; } = [];

    public string[] Permissions { get; set; } = [];

    public string? WorkspaceId { get; set; }

    public string? WorkspaceName { get; set; }

    public string? Email { get; set; }
}

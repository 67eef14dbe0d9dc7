namespace NorsaTia.Infrastructure.Identity;

/// <summary>
/// A row of the users table as the admin list shows it.
/// </summary>
public class UserDisplayModel
{
    /// <summary>
    /// Starts empty, not null. Unlike ApplicationUser, this model has no IsDeleted.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    public string? UserName { get; set; }

    public string? DisplayName { get; set; }

    public string? Email { get; set; }

    public string? AvatarUrl { get; set; }

    public GenderType Gender { get; set; }

    public bool IsDisabled { get; set; }

    public bool IsActivated { get; set; }

    public int WorkspaceCount { get; set; }
}

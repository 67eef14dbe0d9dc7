/*
 * Identity user and role types extended with profile fields and flags. The Table attribute maps
 * users to the "users" table through the Dapper alias.
 */
using Microsoft.AspNetCore.Identity;

namespace NorsaTia.Infrastructure.Identity;

[Table("users")]
public class ApplicationUser : IdentityUser
{
    public string? DisplayName { get; set; }

    public string? AvatarUrl { get; set; }

    public GenderType Gender { get; set; }

    public bool IsDisabled { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsActivated { get; set; }

    public int WorkspaceCount { get; set; }
}

public class ApplicationRole : IdentityRole
{
    public ApplicationRole()
    {
    }

    /// <summary>
    /// Sets the role name through IdentityRole and keeps the description beside it.
    /// </summary>
    public ApplicationRole(string name, string description) : base(name)
    {
        Description = description;
    }

    public string? Description { get; set; }
}

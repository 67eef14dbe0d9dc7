namespace NorsaTia.Infrastructure.Security;

/// <summary>
/// Permissions such as "norsatia.workspaces.{workspace}.admin.*": a trailing "*" grants everything below it,
/// and "{workspace}" stands for the workspace the check is made in.
/// </summary>
public class PermissionSet(IEnumerable<string> permissions)
{
    private const string WorkspacePlaceholder = "{workspace}";

    public bool Allows(string permission, string workspaceId)
    {
        // With workspace "w1", a grant "a.{workspace}.admin.*" allows "a.w1.admin.users" but not
        // "a.w2.admin.users". It also doesn't allow "a.w1.admin" itself.
        var required = permission.Replace(WorkspacePlaceholder, workspaceId);
        return permissions
            .Select(granted => granted.Replace(WorkspacePlaceholder, workspaceId))
            .Any(granted => granted == required ||
                            (granted.EndsWith('*') && required.StartsWith(granted[..^1], StringComparison.Ordinal)));
    }
}

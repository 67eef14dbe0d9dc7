
/*
 * Holds the response shapes filled by the admin workspace stats endpoint. WorkspaceDto carries a
 * workspace's fields, its creator's user name, its owner and admin memberships as
 * WorkspaceUserDto, and whether an enabled third party exists. Internal setters mean only this
 * assembly can fill them.
 */
namespace NorsaTia.Application.Admin;

internal class WorkspaceDto
{
    public string Id { get; internal set; }
    public string Name { get; internal set; }
    public string Description { get; internal set; }
    public string Avatar { get; internal set; }
    public bool IsDisabled { get; internal set; }
    public DateTime CreatedOn { get; internal set; }
    public IEnumerable<WorkspaceUserDto> Users { get; internal set; }
    public bool IsIntegrated { get; internal set; }
    public string CreatedBy { get; internal set; }
    public string CreatedByUserName { get; internal set; }
}

internal class WorkspaceUserDto
{
    public string? Id { get; set; }
    public string? UserName { get; set; }
    public string? UserDisplayName { get; internal set; }
    public string? AvatarUrl { get; set; }
    public string[] Roles { get; set; }
}

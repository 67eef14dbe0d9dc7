/*
 * Access token record in user_access_tokens, tied to a user and optionally a workspace, with a
 * name and remark.
 */
namespace NorsaTia.Entities;

[Table("user_access_tokens")]
public class UserAccessToken : EntityBaseWithCreated
{
    public required string Token { get; set; }

    public required string UserId { get; set; }

    public string? WorkspaceId { get; set; }

    public required string Name { get; set; }

    public string? Remark { get; set; }
}

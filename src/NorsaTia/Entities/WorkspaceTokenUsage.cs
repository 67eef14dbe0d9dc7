/*
 * One token-usage entry: a count of a given token type for a model and user, with an optional
 * workspace, a time, a data key and a remark.
 */
using NorsaTia.Infrastructure.AI;

namespace NorsaTia.Entities;

public class WorkspaceTokenUsage
{
    [Key]
    public int Id { get; set; }

    public int Usage { get; set; }

    public TokenType Type { get; set; }

    public string? Content { get; set; }

    public required string Model { get; set; }

    public string? WorkspaceId { get; set; }
    public required string UserId { get; set; }

    public DateTime CreatedOn { get; set; }

    public string DataKey { get; set; }

    public string Remark { get; set; }
}

/*
 * Third-party registration per workspace in third_parties, with its HashToken value and a disable
 * flag.
 */
namespace NorsaTia.Entities;

[Table("third_parties")]
public class ThirdParty : EntityBaseWithCreated
{
    public required string Id { get; set; }

    public required string Name { get; set; }

    public required string HashToken { get; set; }

    public required string WorkspaceId { get; set; }

    public bool IsDisabled { get; set; }
}

/*
 * License record in license_info, keyed by an explicitly assigned string id.
 */
namespace NorsaTia.Entities;

[Table("license_info")]
public class LicenseInfo : EntityBase
{
    [ExplicitKey]
    public required string Id { get; set; }

    public required string Key { get; set; }

    public required string Content { get; set; }
}

/*
 * Audit fields: creator and creation time, plus optional last modifier and modification time in
 * EntityBase.
 */
namespace NorsaTia.Entities;

public abstract class EntityBaseWithCreated
{
    public string CreatedBy { get; set; } = string.Empty;

    public DateTime CreatedOn { get; set; }
}

public abstract class EntityBase : EntityBaseWithCreated
{
    public string? ModifiedBy { get; set; }

    public DateTime? ModifiedOn { get; set; }
}

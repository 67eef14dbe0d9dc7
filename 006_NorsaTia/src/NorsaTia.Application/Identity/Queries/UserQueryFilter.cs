namespace NorsaTia.Application.Identity.Queries;

public interface IUserQueryFilter
{
    string? Q { get; set; }
    bool? IsDisabled { get; set; }
    bool? IsActivated { get; set; }
    bool IsDeleted { get; set; }
}

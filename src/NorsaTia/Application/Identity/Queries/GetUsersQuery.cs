/*
 * Defines the user list filter with paging and the same filter without paging for counting, both
 * meeting IUserQueryFilter so SearchUsers treats them alike.
 */
using NorsaTia.Infrastructure.Identity;
using NorsaTia.Services;
using MediatR;
using System.Linq.Expressions;

namespace NorsaTia.Application.Identity.Queries;

public class GetUsersQuery : IRequest<IEnumerable<UserDisplayModel>>, IPageFilter, IUserQueryFilter
{
    /// <summary>
    /// With no values given, a request asks for page 1 with a limit of 10.
    /// </summary>
    public int Page { get; set; } = 1;

    public int Limit { get; set; } = 10;

    public string? Q { get; set; }

    public bool? IsDisabled { get; set; }

    public bool? IsActivated { get; set; }
    /// <summary>
    /// False, the default, matches only non-deleted users; true matches only deleted ones.
    /// </summary>
    public bool IsDeleted { get; set; } = false;
}

public class GetUsersCountQuery : IRequest<int>, IUserQueryFilter
{
    public string? Q { get; set; }

    public bool? IsDisabled { get; set; }

    public bool? IsActivated { get; set; }
    public bool IsDeleted { get; set; } = false;
}

/*
 * Narrows a Dapper.Smoothie user set by a shared filter: deleted state always, then text search
 * and the two nullable flags only when the request supplies them.
 */
using NorsaTia.Infrastructure.Identity;
using Dapper.Smoothie;

namespace NorsaTia.Application.Identity.Queries;

public static class UserQueryExtensions
{
    public static DbSet<ApplicationUser> SearchUsers(this DbSet<ApplicationUser> query, IUserQueryFilter request)
    {
        // This is an exact comparison, so one query returns deleted or non-deleted users, never
        // both.
        query = query.Where(u => u.IsDeleted == request.IsDeleted);

        if (!string.IsNullOrEmpty(request.Q))
        {
            // Raw SQL with a bound parameter; the trimmed text is wrapped in % to match anywhere
            // in user_name or email, so " ann " becomes "%ann%" and whitespace alone becomes "%%",
            // matching every row.
            query = query.And("user_name like @q or email like @q", new
            {
                q = "%" + request.Q.Trim() + "%"
            });
        }

        // A null flag means that column is not filtered at all.
        if (request.IsDisabled is not null)
        {
            query = query.And(u => u.IsDisabled == request.IsDisabled);
        }

        if (request.IsActivated is not null)
        {
            query = query.And(u => u.IsActivated == request.IsActivated);
        }

        return query;
    }
}

public interface IUserQueryFilter
{
    public string? Q { get; set; }

    public bool? IsDisabled { get; set; }

    public bool? IsActivated { get; set; }

    public bool IsDeleted { get; set; }
}

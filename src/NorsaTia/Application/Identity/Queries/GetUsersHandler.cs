/*
 * Answers two MediatR queries about users with Dapper.Smoothie, running on the EF Core context's
 * underlying connection. One returns a page of users ordered by user name, mapped to
 * UserDisplayModel. The other counts every user that matches. Both apply the same SearchUsers
 * filters, so a page and its total come from the same set of rows.
 */
using NorsaTia.Data;
using NorsaTia.Infrastructure.Identity;
using Dapper.Smoothie;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace NorsaTia.Application.Identity.Queries;

public class GetUsersHandler : IRequestHandler<GetUsersQuery, IEnumerable<UserDisplayModel>>,
    IRequestHandler<GetUsersCountQuery, int>
{
    private readonly ApplicationDbContext _db;

    public GetUsersHandler(ApplicationDbContext db)
    {
        _db = db;
    }

    public Task<IEnumerable<UserDisplayModel>> Handle(GetUsersQuery request, CancellationToken cancellationToken)
    {
        // Ordering by user name before paging keeps each page's contents the same from one call to
        // the next.
        return _db.Database.GetDbConnection().DbSet<ApplicationUser>()
            .SearchUsers(request)
            .OrderBy(u => u.UserName)
            .Paged(request).QueryAsync<UserDisplayModel>();
    }

    public Task<int> Handle(GetUsersCountQuery request, CancellationToken cancellationToken)
    {
        return _db.Database.GetDbConnection().DbSet<ApplicationUser>().SearchUsers(request).CountAsync();
    }
}

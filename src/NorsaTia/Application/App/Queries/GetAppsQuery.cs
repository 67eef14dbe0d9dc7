/*
 * Answers app-list and app-count requests with a query builder opened on the EF Core context's
 * database connection. Both handlers pass the request through SearchApps, so a page and its count
 * use the same conditions: not deleted, in the caller's workspace, plus optional name, status,
 * template and label filters. The list handler then adds paging and newest-first ordering by
 * CreatedOn before running the query.
 */
using NorsaTia.Entities;
using NorsaTia.Data;
using MediatR;
using Dapper.Smoothie;
using static Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions;
using NorsaTia.Infrastructure.Extensions;
using NorsaTia.Services;

namespace NorsaTia.Application.App.Queries;

public class GetAppsHandler :
    IRequestHandler<GetAppsQuery, IEnumerable<AppInfo>>,
    IRequestHandler<GetAppsCountQuery, int>
{
    private ApplicationDbContext _db;

    public GetAppsHandler(ApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<IEnumerable<AppInfo>> Handle(GetAppsQuery request, CancellationToken cancellationToken)
    {
        return await (_db.Database.GetDbConnection().DbSet<AppInfo>())
            .SearchApps(request)
            .Paged(request)
            .OrderByDescing(a => a.CreatedOn)
            .QueryAsync();
    }

    public async Task<int> Handle(GetAppsCountQuery request, CancellationToken cancellationToken)
    {
        return await (_db.Database.GetDbConnection().DbSet<AppInfo>())
            .SearchApps(request)
            .CountAsync();
    }
}

public static class AppQueryExtensions
{
    public static DbSet<AppInfo> SearchApps(this DbSet<AppInfo> dbset, IAppQueryFilter request)
    {
        dbset = dbset
            .Where(c => c.IsDeleted == false)
            .And(c => c.WorkspaceId == request.CurrentWorkspaceId);

        // The search text is trimmed first, so " bot " searches for "bot", and input that is only
        // whitespace adds no condition.
        var q = request.Q?.Trim();
        if (q.IsNotNullAndWhiteSpace())
        {
            // The term is bound as a parameter and wrapped in % on both sides, so "bot" becomes
            // "%bot%" and matches any name containing it.
            dbset = dbset.And("name like @Q", new { Q = "%" + q + "%" });
        }
        if (request.Status is { Length: > 0 })
        {
            // Enum values are cast to int and matched with = ANY, so Status [A, B] keeps apps
            // whose status is either one; a null or empty array adds no filter.
            var statusInts = request.Status.Select(c => (int)c).ToArray();
            dbset = dbset.And("status =ANY(@status)", new { status = statusInts });
        }

        if (request.Template.IsNotNullAndWhiteSpace())
        {
            dbset = dbset.And("template = @Template", new { Template = request.Template });
        }

        if (request.Labels is { Length: > 0 })
        {
            // The && operator tests whether two arrays overlap, so requested labels ["a","b"]
            // match an app labelled ["b","c"].
            dbset = dbset.And("labels && @Labels", new { Labels = request.Labels });
        }

        return dbset;
    }
}

public class GetAppsQuery : RequestCurrentUser,IRequest<IEnumerable<AppInfo>>, IPageFilter, IAppQueryFilter
{
    public string Q { get; set; }
    public int Page { get; set; }
    public int Limit { get; set; }
    public string Template { get; set; }
    public AppStatus[] Status { get; set; }
    public string[] Labels { get; set; }
}

public class GetAppsCountQuery : RequestCurrentUser, IRequest<int>, IAppQueryFilter
{
    public string Q { get; set; }
    public string Template { get; set; }
    public AppStatus[] Status { get; set; }
    public string[] Labels { get; set; }
}


public class ExploreAppModel : AppInfo
{
    /// <summary>
    /// Marked with Write(false), so HasAdded is not written back by the data layer.
    /// </summary>
    [Write(false)]
    public bool HasAdded { get; set; }
}

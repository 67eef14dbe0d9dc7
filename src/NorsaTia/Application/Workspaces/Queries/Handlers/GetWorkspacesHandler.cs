/*
 * Answers two MediatR queries over workspaces with SQL built by Dapper.Smoothie on the EF
 * context's connection: a paged list ordered newest first, and a count. Both run through
 * SearchWorkspaces, so the list and the count apply the same filters.
 */
using NorsaTia.Data;
using NorsaTia.Entities;
using Dapper.Smoothie;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace NorsaTia.Application.Workspaces.Queries.Handlers;

public class GetWorkspacesHandler :
    IRequestHandler<GetWorkspacesQuery, IEnumerable<Workspace>>,
    IRequestHandler<GetWorkspacesCountQuery, int>
{
    private readonly ApplicationDbContext _db;

    public GetWorkspacesHandler(ApplicationDbContext db)
    {
        _db = db;
    }

    public Task<IEnumerable<Workspace>> Handle(GetWorkspacesQuery request, CancellationToken cancellationToken)
    {
       return _db.Database.GetDbConnection()
            .DbSet<Workspace>()
            .SearchWorkspaces(request)
            .Paged(request)
            .OrderByDescing(w=> w.CreatedOn)
            .QueryAsync<Workspace>();
    }

    /// <summary>
    /// Count skips Paged, so it reports every matching row instead of the size of one page.
    /// </summary>
    public Task<int> Handle(GetWorkspacesCountQuery request, CancellationToken cancellationToken)
    {
        return _db.Database.GetDbConnection()
            .DbSet<Workspace>()
            .SearchWorkspaces(request)
            .CountAsync();
    }
}

public static class WorkspaceQueryExtensions{
    public static Dapper.Smoothie.DbSet<Workspace> SearchWorkspaces(this Dapper.Smoothie.DbSet<Workspace> query,IWorkspaceQueryFilter request)
    {
        // The deleted flag is always matched, even when no other filter is given.
        query = query.Where(w=> w.IsDeleted == request.IsDeleted);
        if(!string.IsNullOrEmpty(request.Q))
        {
           // The term is trimmed and wrapped in % wildcards, so Q " acme " matches any name or
           // description containing "acme". It is passed as the @q parameter, not joined into the
           // SQL text.
           query = query.And("name like @q or description like @q", new {q = $"%{request.Q.Trim()}%"});
        }
        if(request.IsDisabled.HasValue)
        {
            // This filter is added only when IsDisabled has a value; null leaves both disabled and
            // enabled workspaces in the result.
            query = query.And(w=> w.IsDisabled == request.IsDisabled);
        }
        return query;
    }
}

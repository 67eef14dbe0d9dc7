/*
 * Pages a query by passing request.Limit with an offset of (Page - 1) * Limit, so page 3 with
 * limit 10 starts at row 20.
 */
using NorsaTia.Services;
using Dapper.Smoothie;

namespace NorsaTia.Application;

public static class DbSetExtensions
{
    public static DbSet<T> Paged<T, TRequest>(this DbSet<T> dbSet, TRequest request)
        where TRequest : IPageFilter
    {
        return dbSet.Limit(request.Limit, (request.Page - 1) * request.Limit);
    }
}

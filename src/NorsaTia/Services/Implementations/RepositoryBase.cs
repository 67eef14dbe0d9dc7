/*
 * Implements the generic repository on Dapper.Smoothie connection extensions; every operation
 * takes the connection named "Default" from the database context and runs one insert, update,
 * get-by-id or predicate query on it.
 */
using System.Data;
using System.Linq.Expressions;
using NorsaTia.Database;
using NorsaTia.Repositories;
using Dapper.Smoothie;

namespace NorsaTia.Services.Implementations;

public class RepositoryBase : IRepository
{
    private readonly IDbContext _db;

    public RepositoryBase(IDbContext db)
    {
        this._db = db;
    }

    /// <summary>
    /// Protected, so derived repositories can run their own statements on the same named
    /// connection.
    /// </summary>
    protected IDbConnection Conn()
    {
        return _db.GetConnection("Default");
    }

    public Task InsertAsync<T>(T data)
    {
        return Conn().InsertAsync(data);
    }

    public Task InsertAsync<T>(IEnumerable<T> list)
    {
        return Conn().InsertAsync(list);
    }

    public Task UpdateAsync<T>(T data)
    {
        return Conn().UpdateAsync(data);
    }
    
    public Task UpdateAsync<T>(IEnumerable<T> list)
    {
        return Conn().UpdateAsync(list);
    }

    public Task<T> GetAsync<T>(string id)
    {
        return Conn().GetAsync<T>(id);
    }
    
    public Task<IEnumerable<T>> QueryAsync<T>(Expression<Func<T, bool>> where)
    {
        return Conn().Where(where).QueryAsync();
    }
}

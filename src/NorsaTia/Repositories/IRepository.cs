/*
 * Generic data access: insert or update one item or a list, get an item by string id, and query by
 * a predicate expression.
 */
using System.Linq.Expressions;
using NorsaTia.Infrastructure.Services;

namespace NorsaTia.Repositories;

public interface IRepository : ITransientService
{
    Task InsertAsync<T>(T data);

    Task InsertAsync<T>(IEnumerable<T> list);

    Task UpdateAsync<T>(T data);

    Task UpdateAsync<T>(IEnumerable<T> list);

    Task<T> GetAsync<T>(string id);

    Task<IEnumerable<T>> QueryAsync<T>(Expression<Func<T, bool>> where);
}

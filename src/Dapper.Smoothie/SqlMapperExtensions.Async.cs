namespace Dapper.Smoothie;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

public static partial class SqlMapperExtensions
{
    /// <summary>
    /// Gets the entity whose single [Key] or [ExplicitKey] equals <paramref name="id"/>, or default when none.
    /// </summary>
    public static async Task<T?> GetAsync<T>(this IDbConnection connection, object id, IDbTransaction? transaction = null, int? commandTimeout = null)
    {
        var type = typeof(T);
        // GetSql throws DataException unless the type has exactly one [Key] or [ExplicitKey].
        var sql = GetSql(GetAdpter(connection), type);
        var parameters = new DynamicParameters();
        // The name "id" matches the "@id" that GetSql writes.
        parameters.Add("id", id);

        // Classes are mapped by Dapper directly. Interfaces cannot be constructed, so their row is
        // read as a dictionary and wrapped in a proxy.
        if (!type.IsInterface)
            return await connection.QueryFirstOrDefaultAsync<T>(sql, parameters, transaction, commandTimeout).ConfigureAwait(false);

        var row = await connection.QueryFirstOrDefaultAsync(sql, parameters, transaction, commandTimeout).ConfigureAwait(false) as IDictionary<string, object>;
        // When no row is found, the result is default, which is null for reference types and
        // interfaces.
        return row == null ? default : type.ConvertInterfaceToEntity<T>(row);
    }

    /// <summary>
    /// Inserts an entity (or every entity of a list) into its table.
    /// Returns the generated id of a single entity with a [Key] (also set back on the entity),
    /// else the number of rows inserted.
    /// </summary>
    public static Task<int> InsertAsync<T>(this IDbConnection connection, T entityToInsert, IDbTransaction? transaction = null, int? commandTimeout = null)
    {
        if (entityToInsert == null)
            throw new ArgumentNullException(nameof(entityToInsert));

        // For an array or IEnumerable<X>, the entity type is the element type. Dapper then runs
        // the statement once per element.
        var type = GetEntityType(typeof(T), out var isList);
        var adapter = GetAdpter(connection);
        var name = GetTableName(type);
        // Key properties are left out of the column list because the database generates them.
        var keyProperties = KeyPropertiesCache(type);
        BuildInsertLists(adapter, type, keyProperties, out var columnList, out var parameterList);

        if (!isList)
            return adapter.InsertAsync(connection, transaction!, commandTimeout, name, columnList, parameterList, keyProperties, entityToInsert);

        // A list insert returns the total row count, and generated keys are not set back on the
        // entities.
        return connection.ExecuteAsync(InsertListSql(name, columnList, parameterList), entityToInsert, transaction, commandTimeout);
    }

    /// <summary>
    /// Inserts the entities into their table; returns the number of rows inserted.
    /// </summary>
    public static Task<int> InsertAsync<T>(this IDbConnection connection, IEnumerable<T> entitiesToInsert, IDbTransaction? transaction = null, int? commandTimeout = null)
    {
        if (entitiesToInsert == null)
            throw new ArgumentNullException(nameof(entitiesToInsert));

        var type = typeof(T);
        var adapter = GetAdpter(connection);
        BuildInsertLists(adapter, type, KeyPropertiesCache(type), out var columnList, out var parameterList);

        // The sequence is enumerated once into a list before Dapper runs the statement per
        // element.
        return connection.ExecuteAsync(InsertListSql(GetTableName(type), columnList, parameterList), entitiesToInsert.ToList(), transaction, commandTimeout);
    }

    /// <summary>
    /// Updates every column of an entity (or of every entity of a list) but its keys and [Computed] ones, by its keys.
    /// Returns true when a row was updated.
    /// </summary>
    public static async Task<bool> UpdateAsync<T>(this IDbConnection connection, T entityToUpdate, IDbTransaction? transaction = null, int? commandTimeout = null)
    {
        if (entityToUpdate == null)
            throw new ArgumentNullException(nameof(entityToUpdate));

        // For a list, Dapper runs the update once per element and sums the counts, so the result
        // is true if any row changed.
        var type = GetEntityType(typeof(T), out _);
        var sql = UpdateSql(GetAdpter(connection), type);
        var updated = await connection.ExecuteAsync(sql, entityToUpdate, transaction, commandTimeout).ConfigureAwait(false);
        return updated > 0;
    }

    internal static async Task<IEnumerable<T>> GetAllImplAsync<T>(this IDbConnection connection, IDbTransaction? transaction, int? commandTimeout, string sql, Type type, object? param = null)
    {
        var rows = await connection.QueryAsync(sql, param, transaction, commandTimeout).ConfigureAwait(false);
        // Every row is converted eagerly, so the returned list is independent of the reader.
        return rows.Cast<IDictionary<string, object>>().Select(row => type.ConvertInterfaceToEntity<T>(row)).ToList();
    }
}

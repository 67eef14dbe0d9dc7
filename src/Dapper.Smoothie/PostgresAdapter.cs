/*
 * Supplies the PostgreSQL dialect to the mapper. It builds INSERT statements that read generated
 * keys back with RETURNING and copies those keys onto the entity. It also quotes column names with
 * double quotes, formats LIMIT/OFFSET paging, and creates expression translators that share the
 * same quote character. Insert and InsertAsync share InsertSql and SetKeys and differ only in
 * running the command synchronously or asynchronously.
 */
namespace Dapper.Smoothie;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// PostgreSQL: identifiers quoted with ", paging with LIMIT n OFFSET m, generated keys read with RETURNING.
/// </summary>
public class PostgresAdapter : ISqlAdapter
{
    /// <summary>
    /// Used as both the opening and the closing quote, for column names and for every translator.
    /// </summary>
    private const string Quote = "\"";

    public int Insert(IDbConnection connection, IDbTransaction? transaction, int? commandTimeout, string tableName, string columnList, string parameterList, IEnumerable<PropertyInfo> keyProperties, object entityToInsert)
    {
        var keys = keyProperties.ToArray();
        var sql = InsertSql(tableName, columnList, parameterList, keys);
        // With no key to read back, the command is just executed and its affected-row count is
        // returned.
        if (keys.Length == 0)
            return connection.Execute(sql, entityToInsert, transaction, commandTimeout);

        // Dapper's dynamic rows implement IDictionary<string, object> keyed by column name, which
        // SetKeys relies on.
        var row = connection.QueryFirst(sql, entityToInsert, transaction, commandTimeout) as IDictionary<string, object>;
        return SetKeys(row, keys, entityToInsert);
    }

    public async Task<int> InsertAsync(IDbConnection connection, IDbTransaction? transaction, int? commandTimeout, string tableName, string columnList, string parameterList, IEnumerable<PropertyInfo> keyProperties, object entityToInsert)
    {
        var keys = keyProperties.ToArray();
        var sql = InsertSql(tableName, columnList, parameterList, keys);
        if (keys.Length == 0)
            return await connection.ExecuteAsync(sql, entityToInsert, transaction, commandTimeout).ConfigureAwait(false);

        var row = await connection.QueryFirstAsync(sql, entityToInsert, transaction, commandTimeout).ConfigureAwait(false) as IDictionary<string, object>;
        return SetKeys(row, keys, entityToInsert);
    }

    public IWhereExpressionTransfer<T> WhereTransfer<T>()
    {
        return new WhereExpressionTransfer<T>(Quote, Quote);
    }

    public IOrderExpressionTransfer<T> OrderByTransfer<T>()
    {
        return new OrderExpressionTransfer<T>(Quote, Quote);
    }

    public ISelectExpressionTransfer<T> SelectTransfer<T>()
    {
        return new SelectExpressionTransfer<T>(Quote, Quote);
    }

    /// <summary>
    /// A format whose {0} is the query: "{0} LIMIT n OFFSET m".
    /// </summary>
    public string SqlFormatByLimit(int limit, int offset)
    {
        // A negative offset is clamped to 0; limit is used as given. Example: limit 20, offset -5
        // gives "{0} LIMIT 20 OFFSET 0".
        return "{0} LIMIT " + limit + " OFFSET " + Math.Max(0, offset);
    }

    public void AppendColumnName(StringBuilder sb, string columnName)
    {
        sb.Append(Quote).Append(SqlMapperExtensions.ColumnName(columnName)).Append(Quote);
    }

    public void AppendColumnNameEqualsValue(StringBuilder sb, string columnName)
    {
        AppendColumnName(sb, columnName);
        // The parameter keeps the unmapped property name, so a snake_cased column still binds to
        // "@PropertyName" from the entity.
        sb.Append(" = @").Append(columnName);
    }

    private string InsertSql(string tableName, string columnList, string parameterList, PropertyInfo[] keys)
    {
        var sb = new StringBuilder();
        sb.Append("INSERT INTO ").Append(tableName);
        // An entity with no insertable columns inserts a row of column defaults.
        if (string.IsNullOrWhiteSpace(columnList))
            sb.Append(" DEFAULT VALUES");
        else
            sb.Append(" (").Append(columnList).Append(") VALUES (").Append(parameterList).Append(')');

        // Example with underscore matching off and keys Id and Version: '... RETURNING "Id",
        // "Version"'.
        for (var i = 0; i < keys.Length; i++)
        {
            sb.Append(i == 0 ? " RETURNING " : ", ");
            AppendColumnName(sb, keys[i].Name);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Sets the generated keys on the entity; returns the first one as an int (1 when it is not a number).
    /// </summary>
    private static int SetKeys(IDictionary<string, object>? row, PropertyInfo[] keys, object entity)
    {
        // Also reached when the returned row is not a dictionary.
        if (row == null)
            return 0;

        int? id = null;
        foreach (var key in keys)
        {
            // Looks the value up under the mapped column name, the same name RETURNING produced. A
            // miss leaves value null, which sets nothing and yields id 0.
            row.TryGetValue(SqlMapperExtensions.ColumnName(key.Name), out var value);
            var converted = SqlMapperExtensions.ChangeType(value, key.PropertyType);
            // Null or DBNull never overwrites the entity; keys without a setter are skipped.
            if (converted != null && key.SetMethod != null)
                key.SetValue(entity, converted);
            // Only the first key decides the result, because ??= keeps the first value. A long 42
            // gives 42, a Guid or string key gives 1, and null gives 0. A number outside the Int32
            // range makes Convert.ToInt32 throw OverflowException.
            id ??= value switch
            {
                null or DBNull => 0,
                byte or sbyte or short or ushort or int or uint or long or ulong or decimal => Convert.ToInt32(value),
                _ => 1,
            };
        }

        return id ?? 0;
    }
}

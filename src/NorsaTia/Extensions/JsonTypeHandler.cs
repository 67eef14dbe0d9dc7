using System.Data;
using System.Text.Json;
using Dapper;
using Npgsql;
using NpgsqlTypes;

namespace NorsaTia.Extensions;

/// <summary>
/// Lets Dapper read and write a jsonb column as <typeparamref name="T"/>, with the snake_case JSON that EF writes.
/// </summary>
public class JsonTypeHandler<T> : SqlMapper.TypeHandler<T>
{
    /// <summary>
    /// Only a string value is deserialized; DBNull or any other value type returns default.
    /// </summary>
    public override T? Parse(object value) =>
        value is string json ? JsonSerializer.Deserialize<T>(json, SnakeCaseJsonOptions.Instance) : default;

    public override void SetValue(IDbDataParameter parameter, T? value)
    {
        parameter.Value = value == null ? DBNull.Value : JsonSerializer.Serialize(value, SnakeCaseJsonOptions.Instance);
        // Tags the parameter as jsonb for Npgsql; other providers just receive the JSON string.
        if (parameter is NpgsqlParameter npgsqlParameter) npgsqlParameter.NpgsqlDbType = NpgsqlDbType.Jsonb;
    }
}

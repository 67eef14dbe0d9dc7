/*
 * Maps entity types to tables and columns by reflection and builds and runs Get, Insert and Update
 * SQL through an ISqlAdapter chosen from the connection's class name. Property lists (columns,
 * generated keys, explicit keys, computed) are computed once per type into concurrent caches.
 * Callers receive them as fresh list copies. Insert builds column and parameter lists without the
 * generated keys and computed columns. It then passes a single entity to the adapter, or runs a
 * plain multi-row insert for a list. Rows read as dictionaries become entities through
 * ConvertInterfaceToEntity, which uses an InterfaceProxy for interface types.
 */
namespace Dapper.Smoothie;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

/// <summary>
/// Entity mapping (table, keys, columns), entity CRUD and the DbSet entry points on <see cref="IDbConnection"/>.
/// Column names follow the property names, snake_cased when <see cref="DefaultTypeMap.MatchNamesWithUnderscores"/> is on.
/// </summary>
public static partial class SqlMapperExtensions
{
    /// <summary>
    /// Keyed by type handle. Under concurrent first use ConcurrentDictionary.GetOrAdd may run a
    /// factory more than once, but only one array is kept.
    /// </summary>
    private static readonly ConcurrentDictionary<RuntimeTypeHandle, PropertyInfo[]> TypeProperties = new();
    private static readonly ConcurrentDictionary<RuntimeTypeHandle, PropertyInfo[]> KeyProperties = new();
    private static readonly ConcurrentDictionary<RuntimeTypeHandle, PropertyInfo[]> ExplicitKeyProperties = new();
    private static readonly ConcurrentDictionary<RuntimeTypeHandle, PropertyInfo[]> ComputedProperties = new();
    private static readonly ConcurrentDictionary<RuntimeTypeHandle, string> TypeTableName = new();

    /// <summary>
    /// Serves both the registered Npgsql name and any connection type not found in
    /// AdapterDictionary.
    /// </summary>
    private static readonly ISqlAdapter DefaultAdapter = new PostgresAdapter();

    /// <summary>
    /// Keys are connection class names matched case-insensitively, so "NpgsqlConnection" finds this
    /// entry.
    /// </summary>
    private static readonly Dictionary<string, ISqlAdapter> AdapterDictionary = new(StringComparer.OrdinalIgnoreCase)
    {
        ["npgsqlconnection"] = DefaultAdapter,
    };

    /// <summary>
    /// The column properties of a type: public readable instance properties, without [Write(false)] or [NotMapped] ones.
    /// </summary>
    public static List<PropertyInfo> TypePropertiesCache(Type type)
    {
        // Indexers and properties with a non-public getter are dropped, as are those IsWriteable
        // rejects. Read-only properties are kept.
        var properties = TypeProperties.GetOrAdd(type.TypeHandle, _ => type
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetIndexParameters().Length == 0 && p.GetMethod?.IsPublic == true && IsWriteable(p))
            .ToArray());
        // Returns a copy, so callers such as UpdateSql can AddRange without changing the cached
        // array.
        return properties.ToList();
    }

    /// <summary>
    /// The database-generated keys: the [Key] properties, else a property named Id that is not an [ExplicitKey].
    /// </summary>
    public static List<PropertyInfo> KeyPropertiesCache(Type type)
    {
        var properties = KeyProperties.GetOrAdd(type.TypeHandle, _ =>
        {
            var allProperties = TypePropertiesCache(type);
            // Attribute lookup includes inherited attributes.
            var keyProperties = allProperties.Where(p => p.IsDefined(typeof(KeyAttribute), true)).ToList();
            if (keyProperties.Count == 0)
            {
                // The fallback applies only when no [Key] exists and matches "Id", "ID" or "id".
                // An Id marked [ExplicitKey], as on LlmProviderInfo, is not treated as generated.
                var idProperty = allProperties.Find(p => string.Equals(p.Name, "id", StringComparison.OrdinalIgnoreCase));
                if (idProperty != null && !idProperty.IsDefined(typeof(ExplicitKeyAttribute), true))
                    keyProperties.Add(idProperty);
            }

            return keyProperties.ToArray();
        });
        return properties.ToList();
    }

    /// <summary>
    /// The keys whose values are supplied by the caller ([ExplicitKey]).
    /// </summary>
    public static List<PropertyInfo> ExplicitKeyPropertiesCache(Type type)
    {
        var properties = ExplicitKeyProperties.GetOrAdd(type.TypeHandle, _ => TypePropertiesCache(type)
            .Where(p => p.IsDefined(typeof(ExplicitKeyAttribute), true))
            .ToArray());
        return properties.ToList();
    }

    /// <summary>
    /// The [Computed] columns: selected, never inserted or updated.
    /// </summary>
    public static List<PropertyInfo> ComputedPropertiesCache(Type type)
    {
        var properties = ComputedProperties.GetOrAdd(type.TypeHandle, _ => TypePropertiesCache(type)
            .Where(p => p.IsDefined(typeof(ComputedAttribute), true))
            .ToArray());
        return properties.ToList();
    }

    /// <summary>
    /// The table of a type: its [Table] name (ours or the DataAnnotations one), else snake_case(type name) + "s".
    /// </summary>
    public static string GetTableName(Type type)
    {
        return TypeTableName.GetOrAdd(type.TypeHandle, _ =>
        {
            var table = type.GetCustomAttribute<System.ComponentModel.DataAnnotations.Schema.TableAttribute>(true);
            if (table != null)
                return string.IsNullOrEmpty(table.Schema) ? table.Name : table.Schema + "." + table.Name;

            var name = type.Name;
            // A generic type name such as "Page`1" loses its arity suffix and becomes "Page".
            var genericMark = name.IndexOf('`');
            if (genericMark > 0)
                name = name.Substring(0, genericMark);
            if (type.IsInterface && name.Length > 1 && name[0] == 'I' && char.IsUpper(name[1]))
                name = name.Substring(1);
            return name.ToSnake() + "s";
        });
    }

    /// <summary>
    /// The sql adapter of a connection (PostgreSQL).
    /// </summary>
    public static ISqlAdapter GetAdpter(IDbConnection connection)
    {
        // Matches on the runtime class's short name, not its namespace.
        var name = connection.GetType().Name;
        return AdapterDictionary.TryGetValue(name, out var adapter) ? adapter : DefaultAdapter;
    }

    /// <summary>
    /// Starts a query on the table of <typeparamref name="T"/>.
    /// </summary>
    public static DbSet<T> DbSet<T>(this IDbConnection connection)
    {
        return new DbSet<T>(connection);
    }

    /// <summary>
    /// Starts a query on the table of <typeparamref name="T"/> with the condition.
    /// </summary>
    public static DbSet<T> Where<T>(this IDbConnection connection, Expression<Func<T, bool>> where)
    {
        return new DbSet<T>(connection).Where(where);
    }

    /// <summary>
    /// Inserts an entity (or every entity of a list) into its table.
    /// Returns the generated id of a single entity with a [Key] (also set back on the entity),
    /// else the number of rows inserted.
    /// </summary>
    public static int Insert<T>(this IDbConnection connection, T entityToInsert, IDbTransaction? transaction = null, int? commandTimeout = null)
    {
        if (entityToInsert == null)
            throw new ArgumentNullException(nameof(entityToInsert));

        // For T = List<Order>, type is Order and isList is true.
        var type = GetEntityType(typeof(T), out var isList);
        var adapter = GetAdpter(connection);
        var name = GetTableName(type);
        var keyProperties = KeyPropertiesCache(type);
        BuildInsertLists(adapter, type, keyProperties, out var columnList, out var parameterList);

        if (!isList)
            return adapter.Insert(connection, transaction!, commandTimeout, name, columnList, parameterList, keyProperties, entityToInsert);

        // Dapper runs the statement once per element of an enumerable parameter and sums the
        // counts. For lists no keys are read back onto the entities.
        return connection.Execute(InsertListSql(name, columnList, parameterList), entityToInsert, transaction, commandTimeout);
    }

    /// <summary>
    /// Makes an entity of an interface (or class) type from a row read as a dictionary.
    /// </summary>
    internal static T ConvertInterfaceToEntity<T>(this Type type, IDictionary<string, object> values)
    {
        // The copy is case-insensitive so column "name" matches property "Name". TryAdd keeps the
        // first of several keys that differ only by case.
        var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in values)
            row.TryAdd(pair.Key, pair.Value);

        InterfaceProxy? proxy = null;
        object entity;
        IEnumerable<PropertyInfo> properties;
        if (type.IsInterface)
        {
            entity = DispatchProxy.Create<T, InterfaceProxy>()!;
            proxy = (InterfaceProxy)entity;
            // GetProperties on an interface omits members of its base interfaces, so those are
            // added explicitly.
            properties = new[] { type }.Concat(type.GetInterfaces()).SelectMany(i => i.GetProperties());
        }
        else
        {
            // Needs a public parameterless constructor, otherwise Activator.CreateInstance throws
            // MissingMethodException.
            entity = Activator.CreateInstance(type)!;
            properties = TypePropertiesCache(type).Where(p => p.SetMethod != null);
        }

        foreach (var property in properties)
        {
            // Tries the property name first, then its ToSnake form. A property with neither column
            // in the row keeps its default.
            if (!row.TryGetValue(property.Name, out var value) && !row.TryGetValue(property.Name.ToSnake(), out value))
                continue;
            var converted = ChangeType(value, property.PropertyType);
            // Null and DBNull leave the property unset. For a proxy the key stays absent, so the
            // getter returns the type's default.
            if (converted == null)
                continue;
            if (proxy != null)
                proxy.Values[property.Name] = converted;
            else
                property.SetValue(entity, converted);
        }

        return (T)entity;
    }

    internal static IEnumerable<T> GetAllImpl<T>(this IDbConnection connection, IDbTransaction? transaction, int? commandTimeout, string sql, Type type, object? param = null)
    {
        // Buffered, so all rows are read before conversion; ToList then converts them eagerly.
        var rows = connection.Query(sql, param, transaction, true, commandTimeout);
        return rows.Cast<IDictionary<string, object>>().Select(row => type.ConvertInterfaceToEntity<T>(row)).ToList();
    }

    /// <summary>
    /// The column name of a property.
    /// </summary>
    internal static string ColumnName(string propertyName)
    {
        // Reads Dapper's global DefaultTypeMap.MatchNamesWithUnderscores at each call, so toggling
        // it changes every later generated statement.
        return DefaultTypeMap.MatchNamesWithUnderscores ? propertyName.ToSnake() : propertyName;
    }

    /// <summary>
    /// Converts a value read from the database to the type of a property.
    /// </summary>
    internal static object? ChangeType(object? value, Type type)
    {
        if (value == null || value is DBNull)
            return null;
        if (type.IsInstanceOfType(value))
            return value;

        // Unwraps Nullable<T>, so an int? property given a long takes the IConvertible branch and
        // gets an Int32.
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (target.IsInstanceOfType(value))
            return value;
        if (target.IsEnum)
            return value is string text ? Enum.Parse(target, text, true) : Enum.ToObject(target, value);
        if (target == typeof(Guid) && value is string guid)
            return Guid.Parse(guid);
        if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        // Anything else is returned unchanged, and any type mismatch surfaces in
        // PropertyInfo.SetValue.
        return value;
    }

    private static bool IsWriteable(PropertyInfo property)
    {
        // [NotMapped] excludes a property outright; [Write(false)] excludes it; no attribute keeps
        // it.
        if (property.IsDefined(typeof(System.ComponentModel.DataAnnotations.Schema.NotMappedAttribute), true))
            return false;
        var write = property.GetCustomAttribute<WriteAttribute>(true);
        return write == null || write.Write;
    }

    /// <summary>
    /// The entity type of T: its element type when T is an array or an IEnumerable&lt;X&gt; (not a string).
    /// </summary>
    private static Type GetEntityType(Type type, out bool isList)
    {
        isList = false;
        // string implements IEnumerable<char>, so without this check a string would be read as a
        // list of char.
        if (type == typeof(string))
            return type;
        if (type.IsArray)
        {
            isList = true;
            return type.GetElementType()!;
        }

        // Checks the type itself first, because GetInterfaces on IEnumerable<X> does not list
        // IEnumerable<X>. Example: List<Order> yields Order.
        var enumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
            ? type
            : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
        if (enumerable == null)
            return type;

        isList = true;
        return enumerable.GetGenericArguments()[0];
    }

    private static void BuildInsertLists(ISqlAdapter adapter, Type type, List<PropertyInfo> keyProperties, out string columnList, out string parameterList)
    {
        var computedProperties = ComputedPropertiesCache(type);
        // Explicit keys are not in keyProperties, so caller-supplied ids stay in the insert;
        // generated keys and computed columns are left out.
        var properties = TypePropertiesCache(type).Except(keyProperties.Union(computedProperties)).ToList();

        var sbColumnList = new StringBuilder();
        var sbParameterList = new StringBuilder();
        for (var i = 0; i < properties.Count; i++)
        {
            if (i > 0)
            {
                sbColumnList.Append(", ");
                sbParameterList.Append(", ");
            }

            // Example with underscore matching off and columns Name, Type: column list '"Name",
            // "Type"' and parameter list "@Name, @Type".
            adapter.AppendColumnName(sbColumnList, properties[i].Name);
            sbParameterList.Append('@').Append(properties[i].Name);
        }

        columnList = sbColumnList.ToString();
        parameterList = sbParameterList.ToString();
    }

    private static string InsertListSql(string tableName, string columnList, string parameterList)
    {
        return string.IsNullOrEmpty(columnList)
            ? $"INSERT INTO {tableName} DEFAULT VALUES"
            : $"INSERT INTO {tableName} ({columnList}) VALUES ({parameterList})";
    }

    private static string UpdateSql(ISqlAdapter adapter, Type type)
    {
        // KeyPropertiesCache returns a copy, so adding the explicit keys here leaves the cache
        // untouched.
        var keyProperties = KeyPropertiesCache(type);
        keyProperties.AddRange(ExplicitKeyPropertiesCache(type));
        if (keyProperties.Count == 0)
            throw new ArgumentException($"{type.Name} must have at least one [Key] or [ExplicitKey] property to be updated");

        var computedProperties = ComputedPropertiesCache(type);
        // Every remaining column is set, whether or not the entity changed it.
        var properties = TypePropertiesCache(type).Except(keyProperties.Union(computedProperties)).ToList();
        if (properties.Count == 0)
            throw new ArgumentException($"{type.Name} has no column to update");

        var sb = new StringBuilder();
        sb.Append("UPDATE ").Append(GetTableName(type)).Append(" SET ");
        for (var i = 0; i < properties.Count; i++)
        {
            if (i > 0)
                sb.Append(", ");
            adapter.AppendColumnNameEqualsValue(sb, properties[i].Name);
        }

        sb.Append(" WHERE ");
        // All keys must match, joined with AND. Example: '... WHERE "Id" = @Id' for an
        // [ExplicitKey] Id with underscore matching off.
        for (var i = 0; i < keyProperties.Count; i++)
        {
            if (i > 0)
                sb.Append(" AND ");
            adapter.AppendColumnNameEqualsValue(sb, keyProperties[i].Name);
        }

        return sb.ToString();
    }

    private static string GetSql(ISqlAdapter adapter, Type type)
    {
        var keys = KeyPropertiesCache(type);
        var explicitKeys = ExplicitKeyPropertiesCache(type);
        // Exactly one key overall: one [Key] plus one [ExplicitKey] fails, reporting 1 and 1.
        if (keys.Count + explicitKeys.Count != 1)
            throw new DataException($"Get<{type.Name}> needs an entity with exactly one [Key] or [ExplicitKey] property, it has {keys.Count} [Key] and {explicitKeys.Count} [ExplicitKey]");

        var key = keys.Count > 0 ? keys[0] : explicitKeys[0];
        var sb = new StringBuilder();
        sb.Append("SELECT * FROM ").Append(GetTableName(type)).Append(" WHERE ");
        adapter.AppendColumnName(sb, key.Name);
        // Binds to the "id" parameter added by GetAsync.
        sb.Append(" = @id");
        return sb.ToString();
    }
}

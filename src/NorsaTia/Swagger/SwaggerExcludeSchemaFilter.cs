/*
 * Removes from Swagger schemas the properties marked SwaggerExcludeAttribute. Marked properties
 * are collected from the type, its base types and its interfaces. Their names are converted to
 * snake case to match the schema keys. Keys equal to a marked name, or starting with that name
 * plus a dot, are then removed.
 */
using System.Linq;
using System.Reflection;
using NorsaTia.Infrastructure.Extensions;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace NorsaTia.Swagger;

public class SwaggerExcludeSchemaFilter : ISchemaFilter
{
    public void Apply(IOpenApiSchema schema, SchemaFilterContext context)
    {
        if (schema?.Properties == null)
        {
            return;
        }

        var excludedProperties = GetExcludedProperties(context.Type);
        // The first pass removes only exact key matches.
        foreach (var excludedProperty in excludedProperties.Select(excludedProperty => excludedProperty.Name.ToSnakeCase()))
        {
            schema.Properties.Remove(excludedProperty);
        }

        // 移除子属性
        foreach (var key in schema.Properties
                     .Where(ap => excludedProperties.Any(
                                      pi => pi.Name.ToSnakeCase() == ap.Key     // 属性名匹配
                                            || ap.Key.StartsWith(pi.Name.ToSnakeCase() + "."))) // 子属性名以被排除属性名开头
                     .Select(ap => ap.Key)
                     .ToList())
        {
            schema.Properties.Remove(key);
        }
    }

    private static HashSet<PropertyInfo> GetExcludedProperties(Type type)
    {
        var excludedProperties = new HashSet<PropertyInfo>();
        // type is advanced up the base chain, so the original is kept to read its interfaces.
        var aType = type;

        // 遍历当前类及其基类的公共属性
        while (type != null)
        {
            AddExcludedPropertiesFromType(type, excludedProperties);

            // The loop ends after object, whose BaseType is null.
            if (type.BaseType == null)
                break;

            type = type.BaseType;
        }

        // 遍历接口的公共属性
        foreach (var iface in aType.GetInterfaces())
        {
            AddExcludedPropertiesFromType(iface, excludedProperties);
        }

        return excludedProperties;
    }

    private static void AddExcludedPropertiesFromType(Type type, HashSet<PropertyInfo> excludedProperties)
    {
        if (type == null)
        {
            return;
        }

        // Only public properties are checked, because GetProperties is called without binding
        // flags.
        var propertiesToExclude = type
            .GetProperties()
            .Where(t => t.GetCustomAttribute<SwaggerExcludeAttribute>() != null);
        foreach (var prop in propertiesToExclude)
        {
            excludedProperties.Add(prop);
        }
    }
}

namespace NorsaTia.Swagger;

/// <summary>
/// Leaves a property out of the OpenAPI schema (see SwaggerExcludeSchemaFilter).
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class SwaggerExcludeAttribute : Attribute
{
}

/*
 * Serilog destructuring policies. A ClaimsPrincipal is logged as its user id. Any object with a
 * property whose name contains "Password" is logged with those values masked.
 */
using System.Security.Claims;
using NorsaTia.Infrastructure;
using Serilog.Core;
using Serilog.Events;

namespace NorsaTia.LoggingPolices;

/// <summary>
/// Logs a signed-in user as its id, not as the whole principal.
/// </summary>
public class IgnoreUserDestructuringPolicy : IDestructuringPolicy
{
    public bool TryDestructure(object value, ILogEventPropertyValueFactory propertyValueFactory,
        out LogEventPropertyValue result)
    {
        // The out value must be set on every path, so it is set before the type check. For a
        // non-principal it holds a null id, and returning false lets other policies handle the
        // value.
        result = new ScalarValue((value as ClaimsPrincipal).GetUserId());
        return value is ClaimsPrincipal;
    }
}

/// <summary>
/// Masks the password properties of a logged object.
/// </summary>
public class PasswordMaskingDestructuringPolicy : IDestructuringPolicy
{
    private const string Mask = "******";

    public bool TryDestructure(object value, ILogEventPropertyValueFactory propertyValueFactory,
        out LogEventPropertyValue result)
    {
        // Takes readable public properties that have no index parameters.
        var properties = value.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0).ToArray();
        // An object with no password-like property is left to Serilog's other policies.
        if (!properties.Any(p => p.Name.Contains("Password", StringComparison.OrdinalIgnoreCase)))
        {
            result = null!;
            return false;
        }

        // Matching ignores case, so "password", "NewPassword" and "PasswordHash" are all masked.
        // Other values are destructured further, and the structure is tagged with the type's short
        // name.
        result = new StructureValue(properties.Select(p => new LogEventProperty(p.Name,
            p.Name.Contains("Password", StringComparison.OrdinalIgnoreCase)
                ? new ScalarValue(Mask)
                : propertyValueFactory.CreatePropertyValue(p.GetValue(value), true))), value.GetType().Name);
        return true;
    }
}

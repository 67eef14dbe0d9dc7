/*
 * Backs an interface-typed entity with a name-to-value dictionary. DispatchProxy sends every
 * interface call to Invoke. Invoke answers parameterless property getters from Values and stores
 * single-argument setters into it. ConvertInterfaceToEntity fills Values directly after creating
 * the proxy.
 */
namespace Dapper.Smoothie;

using System;
using System.Collections.Generic;
using System.Reflection;

/// <summary>
/// A property bag implementing an interface, for rows queried as an interface type.
/// </summary>
internal class InterfaceProxy : DispatchProxy
{
    internal Dictionary<string, object> Values { get; } = new Dictionary<string, object>();

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        if (targetMethod == null)
            throw new ArgumentNullException(nameof(targetMethod));

        var name = targetMethod.Name;
        // A property that was never set, or was set to null, reads as the default of its return
        // type: 0 for an int, null for a reference or nullable type.
        if (targetMethod.IsSpecialName && name.StartsWith("get_", StringComparison.Ordinal) && (args == null || args.Length == 0))
        {
            // Substring(4) strips "get_", so "get_Name" reads key "Name", the same key the setter
            // and ConvertInterfaceToEntity write.
            if (Values.TryGetValue(name.Substring(4), out var value))
                return value;
            return targetMethod.ReturnType.IsValueType ? Activator.CreateInstance(targetMethod.ReturnType) : null;
        }

        if (targetMethod.IsSpecialName && name.StartsWith("set_", StringComparison.Ordinal) && args?.Length == 1)
        {
            // Null removes the key instead of storing null, so a later get falls back to the
            // default value.
            if (args[0] == null)
                Values.Remove(name.Substring(4));
            else
                Values[name.Substring(4)] = args[0]!;
            return null;
        }

        // Ordinary methods, events and indexers (get_Item takes an argument) all end here.
        throw new NotSupportedException($"{targetMethod.DeclaringType?.Name}.{name} is not supported on an interface entity");
    }
}

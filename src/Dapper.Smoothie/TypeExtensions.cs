/*
 * GetTypeCode maps a type to its TypeCode through a fixed table and resolves enums to their
 * underlying integral type. GetPublicInstanceMethod looks up a method by name and parameter types
 * and returns it only when it is public and non-static.
 */
namespace Dapper.Smoothie;

using System;
using System.Reflection;
using System.Collections.Generic;

static class TypeExtensions
{
    private static readonly Dictionary<Type, TypeCode> typeCodeLookup = new Dictionary<Type, TypeCode>
    {
        [typeof(bool)] = TypeCode.Boolean,
        [typeof(byte)] = TypeCode.Byte,
        [typeof(char)] = TypeCode.Char,
        [typeof(DateTime)] = TypeCode.DateTime,
        [typeof(decimal)] = TypeCode.Decimal,
        [typeof(double)] = TypeCode.Double,
        [typeof(short)] = TypeCode.Int16,
        [typeof(int)] = TypeCode.Int32,
        [typeof(long)] = TypeCode.Int64,
        [typeof(object)] = TypeCode.Object,
        [typeof(sbyte)] = TypeCode.SByte,
        [typeof(float)] = TypeCode.Single,
        [typeof(string)] = TypeCode.String,
        [typeof(ushort)] = TypeCode.UInt16,
        [typeof(uint)] = TypeCode.UInt32,
        [typeof(ulong)] = TypeCode.UInt64
    };
        
    internal static TypeCode GetTypeCode(this Type type)
    {
        // Null gives Empty; types neither in the table nor enums, such as Guid or int?, fall back
        // to Object.
        if (type == null) return TypeCode.Empty;
        if (typeCodeLookup.TryGetValue(type, out var value)) return value;
        if (type.IsEnum)
        {
            type = Enum.GetUnderlyingType(type);
            // An enum's underlying type is always an integral type from the table, e.g. an
            // int-based enum gives Int32.
            if (typeCodeLookup.TryGetValue(type, out value)) return value;
        }

        return TypeCode.Object;
    }

    public static MethodInfo GetPublicInstanceMethod(this Type type, string name, Type[] types)
    {
        var method = type.GetMethod(name, types);
        // Returns null both when no method matches and when the match is static or non-public.
        return method?.IsPublic == true && !method.IsStatic ? method : null;
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Localization;

namespace NorsaTia;

/// <summary>
/// Enum helper
/// </summary>
public class EnumHelper
{
    private readonly IStringLocalizer _localizer;

    private readonly Random _random;

    /// <summary>
    /// constructor
    /// </summary>
    /// <param name="localizer"></param>
    public EnumHelper(IStringLocalizer localizer)
    {
        _localizer = localizer;
        _random = new Random();
    }

    /// <summary>
    /// Get a random enumeration value of the specified enumeration type
    /// </summary>
    /// <typeparam name="T">Specified enumeration type</typeparam>
    /// <returns>Random enumeration values</returns>
    public T Random<T>() where T : struct, IConvertible
    {
        return RandomExclude<T>(Array.Empty<T>());
    }

    /// <summary>
    /// Get a random enumeration value of the specified enumeration type, excluding the specified set of enumeration values
    /// </summary>
    /// <typeparam name="T">Specified enumeration type</typeparam>
    /// <returns>Random enumeration values</returns>
    public T RandomExclude<T>(params T[] excludes) where T : struct, IConvertible
    {
        var enumType = typeof(T);
        var enumValues = Enum.GetNames(enumType);
        if (excludes.Length > 0)
        {
            // A value with no defined name maps to null, which Except ignores, so nothing is
            // excluded for it.
            var excludesStrings = excludes.Select(s => Enum.GetName(enumType, s)!);
            enumValues = enumValues.Except(excludesStrings).ToArray();
        }

        // If every name is excluded, Next(0, 0) returns 0 and indexing the empty array throws
        // IndexOutOfRangeException.
        var next = _random.Next(0, enumValues.Length);
        var enumName = enumValues[next];
        return (T)Enum.Parse(enumType, enumName);
    }

    /// <summary>
    /// Get the friendly name of the enum
    /// </summary>
    /// <param name="enumValue"></param>
    /// <returns></returns>
    public string GetDisplayName(Enum enumValue)
    {
        var displayName = enumValue.ToString();

        // Combined flags or undefined values print as "A, B" or as a number, match no member, and
        // fall back to that plain string.
        var member = enumValue.GetType()
            .GetMember(displayName)
            .FirstOrDefault();

        var displayAttribute = member?.GetCustomAttribute<DisplayAttribute>();

        var displayNameKey = displayAttribute?.Name;
        // The Display Name is a localization key; without the attribute the member name is
        // returned unlocalized.
        return displayNameKey != null ? _localizer[displayNameKey] : displayName;
    }

    /// <summary>
    /// 获取枚举的描述
    /// </summary>
    /// <param name="enumValue"></param>
    /// <returns></returns>
    public string GetDescription(Enum enumValue)
    {
        var displayName = enumValue.ToString();

        var member = enumValue.GetType()
            .GetMember(displayName)
            .FirstOrDefault();

        var descriptionAttribute = member?.GetCustomAttribute<DescriptionAttribute>();

        var descriptionKey = descriptionAttribute?.Description;
        // The Description text is used as a localization key; without it the member name is
        // returned.
        return descriptionKey != null ? _localizer[descriptionKey] : displayName;
    }

    /// <summary>
    /// Gets a dictionary of values and display names for an enumeration type
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    public Dictionary<int, string> DisplayDictionary<T>()
        where T : Enum
    {
        if (!typeof(T).IsEnum)
            throw new ArgumentException("Type must be an enum");

        return Enum.GetValues(typeof(T))
            .Cast<T>()
            .ToDictionary(t => (int)Convert.ChangeType(t, t.GetType()), t => GetDisplayName(t));
    }

    /// <summary>
    /// Gets a dictionary of values and descriptions for an enumeration type
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    public Dictionary<int, string> DescriptionDictionary<T>()
        where T : Enum
    {
        if (!typeof(T).IsEnum)
            throw new ArgumentException("Type must be an enum");

        return Enum.GetValues(typeof(T))
            .Cast<T>()
            .ToDictionary(t => (int)Convert.ChangeType(t, t.GetType()), t => GetDescription(t));
    }
        
    public List<KeyValuePair<int, string>> DescriptionKeyValuePairList<T>()
        where T : Enum
    {
        if (!typeof(T).IsEnum)
            throw new ArgumentException("Type must be an enum");

        return Enum.GetValues(typeof(T))
            .Cast<T>()
            .Select(t => new KeyValuePair<int, string>((int)Convert.ChangeType(t, t.GetType()), GetDescription(t)))
            .ToList();
    }
}

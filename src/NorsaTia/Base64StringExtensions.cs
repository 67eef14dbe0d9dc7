/*
 * Reports whether a string decodes as Base64; decoded data never exceeds the string's length.
 */
namespace NorsaTia;

public static class Base64StringExtensions
{
    public static bool IsBase64String(this string value) =>
        Convert.TryFromBase64String(value, new byte[value.Length], out _);
}

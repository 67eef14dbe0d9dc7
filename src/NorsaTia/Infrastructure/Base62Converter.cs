/*
 * Converts non-negative 64-bit integers to and from base-62 text, with digits first, then
 * lowercase, then uppercase letters. Hex input is checked, parsed to a long, then encoded.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace NorsaTia.Infrastructure;

public static partial class Base62Converter
{
    private static readonly char[] Base62Chars =
        "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ"
            .ToCharArray();

    private static readonly Dictionary<char, int> CharToBase62 =
        Base62Chars.Select((c, i) => new { Char = c, Index = i })
            .ToDictionary(c => c.Char, c => c.Index);

    public static string Encode(long value)
    {
        if (value < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "Value must be non-negative.");
        }

        var sb = new StringBuilder();
        // Encode Base 62
        do
        {
            // Each remainder is prepended, so the most significant digit ends up first. For
            // example, 125 gives remainder 1 and then 2, producing "21". The do-while loop makes 0
            // encode as "0".
            sb.Insert(0, Base62Chars[value % 62]);
            value /= 62;
        } while (value > 0);

        return sb.ToString();
    }

    public static string EncodeFromHex(string hexValue)
    {
        ArgumentNullException.ThrowIfNull(hexValue);

        if (!HexRegex().IsMatch(hexValue))
        {
            throw new ArgumentException("Input is not a valid hex number", nameof(hexValue));
        }

        // A 16-digit hex value with its top bit set parses as negative, so Encode throws.
        var longValue = Convert.ToInt64(hexValue, 16);
        return Encode(longValue);
    }

    public static long Decode(string base62Value)
    {
        ArgumentNullException.ThrowIfNull(base62Value);

        // Multiplies the running total by 62 and then adds the next character's index. A character
        // outside the alphabet throws KeyNotFoundException.
        return base62Value
            .Select(t => CharToBase62[t])
            .Aggregate(0L, (current, val) => (current * 62) + val);
    }

    [GeneratedRegex(@"\A\b[0-9a-fA-F]+\b\Z")]
    private static partial Regex HexRegex();
}

/*
 * Converts names to snake case, e.g. UserId becomes user_id.
 */
namespace Dapper.Smoothie;

using System.Text.RegularExpressions;

static class StringExtensions
{
    public static string ToSnake(this string input) => Regex.Replace(input, @"(?<=.)([A-Z])", "_$0", RegexOptions.Compiled).ToLowerInvariant();
}

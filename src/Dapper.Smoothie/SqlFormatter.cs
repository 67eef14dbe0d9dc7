namespace Dapper.Smoothie;

using System;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Sql Formater
/// </summary>
public static class SqlFormatter
{
    /// <summary>
    /// Matches only innermost groups, whose content contains no parenthesis.
    /// </summary>
    public static readonly Regex SubPatten = new Regex(@"\((?<content>[^\(\)]*)\)");

    /// <summary>
    /// a and (b or (c or a) or b and (c or d)) -> a and ((b or (c or a) or b and (c or d))) -> a and (b or (c or a) or b and (c or d)
    /// </summary>
    /// <param name="sql"></param>
    /// <returns></returns>
    public static string Format(string sql)
    {
        // Text without a "(...)" span is returned unchanged.
        if (!Regex.IsMatch(sql, @"\(.*\)"))
            return sql;
        return ParseParethes(sql);
    }

    /// <summary>
    /// 1. Find parenthes pairs e.g. matches => (b) , (c or a),(c or d)
    /// if matches.Count = 0 then return source;
    /// 2. for each pair [i] which not has different operator or inside other parenthes group, parse `(xxx)` to `xxx`
    /// e.g. (b) => b, (c or a) => c or a,(c or d) => c or d  
    /// 3. invoke again if source != result
    /// </summary>
    /// <param name="source"></param>
    /// <returns></returns>
    private static string ParseParethes(string source)
    {
        string target = source;
        var matches = SubPatten.Matches(source);
        for (int i = 0; i < matches.Count; i++)
        {
            var match = matches[i];
            string matchValue = match.Value;

            // Positions come from IndexOf, so when the same group text appears twice, the first
            // occurrence is the one used.
            int previousStrFrom = i == 0 ? 0 : EndIndexOf(matches[i - 1].Value, source);
            string previousStr = source.Substring(previousStrFrom, source.IndexOf(matchValue) - previousStrFrom);

            int nextStrIndex = EndIndexOf(matchValue, source);
            string nextStr = i == matches.Count - 1 ? source.Substring(nextStrIndex) : source.Substring(nextStrIndex, EndIndexOf(matches[i + 1].Value, source) - nextStrIndex);

            // A group is unwrapped when the operators beside it match its own. For example, "a and
            // (b and c)" becomes "a and b and c", while "a and (b or c)" is kept.
            bool differentOperator = HasDifferentOperator(matchValue, previousStr, nextStr);
            // A group wrapped directly in another pair, as in "((b or c))", is unwrapped
            // regardless of operators.
            bool inSideOfParenthes = InsideOfParenthes(matchValue, source);
            if (!differentOperator || inSideOfParenthes)
                target = target.Replace(matchValue, match.Groups["content"].Value);
        }
        // Each changing pass removes at least one pair of parentheses, so the recursion ends. Once
        // nothing changes, only a single outer pair around the whole text may still go.
        if (source == target) return CheckOutsideParenthes(target);
        return ParseParethes(target);
    }

    private static bool HasOperator(string source, string patten = "and")
    {
        return Regex.IsMatch(source, patten, RegexOptions.IgnoreCase);
    }

    private static bool HasDifferentOperator(string source, string prevStr, string nextStr)
    {
        string prevString = prevStr.Split(' ').LastOrDefault(s => !string.IsNullOrEmpty(s)) ?? "";
        string nextString = nextStr.Split(' ').FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "";
        bool and = HasOperator(source, " and ") && HasOperator(nextString, "or");
        bool or = HasOperator(source, " or ") && HasOperator(nextString, "and");
        bool andBefore = HasOperator(prevString, "and") && HasOperator(source, " or ");
        bool orBefore = HasOperator(prevString, "or") && HasOperator(source, " and ");
        return and || or || andBefore || orBefore;
    }

    private static bool InsideOfParenthes(string target, string source)
    {
        return source.IndexOf("(" + target + ")") != -1;
    }

    private static int EndIndexOf(string target, string source)
    {
        return source.IndexOf(target) + target.Length;
    }

    private static string CheckOutsideParenthes(string target)
    {
        // A string shorter than 2 characters cannot be wrapped in a pair.
        if (target.Length < 2) return target;
        bool parentheseTogether = Regex.IsMatch(target, @"^\(.*\)$", RegexOptions.IgnoreCase);
        var subString = target.Substring(1, target.Length - 2);
        // Outer parentheses at both ends are not enough: "(a) or (b)" has 2 innermost groups, but
        // "a) or (b" has only 1, so it is kept.
        bool parentheseMatchCount = SubPatten.Matches(target).Count == SubPatten.Matches(subString).Count;
        if (parentheseTogether && parentheseMatchCount)
            target = target.Substring(1, target.Length - 2);
        return target;
    }
}

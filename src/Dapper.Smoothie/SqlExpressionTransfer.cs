/*
 * Helper turns a binary node's type into SQL operator text and evaluates expression nodes to
 * runtime values. TransferExpressionType looks up the operator, then adjusts comparisons. A null
 * right side turns = and != into IS and IS NOT, and a pending NOT prefixes > and < with "!".
 * ExpressionValue returns constants directly and compiles and runs member and method-call nodes to
 * read captured values. It unwraps unary nodes before evaluating them.
 */
namespace Dapper.Smoothie;

using System;
using System.Data.Common;
using System.Linq.Expressions;
using System.Collections.Generic;

public static class Helper
{
    /// <summary>
    /// Node types not listed, such as Add, make the indexer in TransferExpressionType throw
    /// KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<ExpressionType, string> NodeTypeDic = new Dictionary<ExpressionType, string>()
    {
        { ExpressionType.AndAlso, " AND " },
        { ExpressionType.OrElse,  " OR " },
        {ExpressionType.Equal,"="},
        {ExpressionType.NotEqual,"!="},
        {ExpressionType.LessThan,"<"},
        {ExpressionType.LessThanOrEqual,"<="},
        {ExpressionType.GreaterThan,">"},
        {ExpressionType.GreaterThanOrEqual,">="},
    };

    /// <summary>
    /// as = => =,
    /// when not is true:as > to !>,as < to !<
    /// when right is null then = => is
    /// </summary>
    /// <param name="node"></param>
    /// <param name="isNot"></param>
    /// <returns></returns>
    public static string TransferExpressionType(this BinaryExpression node, bool isNot)
    {
        string transfer = NodeTypeDic[node.NodeType];
        string changeExpressType = null;
        if (node.NodeType != ExpressionType.AndAlso && node.NodeType != ExpressionType.OrElse)
        {
            // One conversion is stripped so a right side like (int?)null is inspected on its
            // operand.
            var right = node.Right is UnaryExpression unary ? unary.Operand : node.Right;
            // A column of the lambda parameter is never evaluated (it has no value outside a
            // call); anything else is evaluated, and a null result with = gives " IS ", e.g.
            // x.Name == null.
            bool rightArgumentIsNull = right is not MemberExpression { Expression: ParameterExpression } && node.Right.ExpressionValue() == null;
            if (rightArgumentIsNull)
            {
                switch (node.NodeType)
                {
                    case ExpressionType.Equal:
                        changeExpressType = " IS ";
                        break;
                    case ExpressionType.NotEqual:
                        changeExpressType = " IS NOT ";
                        break;
                }
            }
            else
            {
                // Only > and < are negated; >=, <= and = keep their text even when isNot is true,
                // e.g. !(Age > 3) in this path gives "!>".
                if (isNot == true)
                {
                    if (node.NodeType == ExpressionType.GreaterThan ||
                        node.NodeType == ExpressionType.LessThan)
                        transfer = "!" + transfer;
                }
            }
        }

        if (!string.IsNullOrEmpty(changeExpressType)) return changeExpressType;
        return transfer;
    }

    public static object ExpressionValue(this Expression expression)
    {
        switch (expression)
        {
            case ConstantExpression constantExpression:
                return constantExpression.Value;
            case MemberExpression _:
            case MethodCallExpression _:
                // Compiling a parameterless lambda reads closure fields and runs method calls, and
                // it happens on every evaluation.
                return Expression.Lambda(expression).Compile().DynamicInvoke(); //convert right to the value
            case UnaryExpression exp:
                return exp.Operand.ExpressionValue();
            default:
                // Parameter, binary and other node kinds throw NotSupportedException.
                throw new NotSupportedException($"can not get the value of {expression.NodeType} expression");
        }
    }
}

/*
 * Builds an ORDER BY clause from a chain of calls. Each OrderBy or OrderByDescing call appends one
 * column and its direction to an ordered list, and SqlCmd joins the entries in call order. Lambda
 * columns take the accessed member's name, snake-cased when
 * DefaultTypeMap.MatchNamesWithUnderscores is set and wrapped in the quote strings given at
 * construction. OrderBy(string) stores its text exactly as written.
 */
namespace Dapper.Smoothie;

using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;

class OrderExpressionTransfer<T> : IOrderExpressionTransfer<T>
{
    /// <summary>
    /// Holds entries in call order; repeated columns are kept as repeats.
    /// </summary>
    private readonly List<(string, OrderByType)> _sqlOrder;
    private readonly string _openQuote;
    private readonly string _closeQuote;

    public OrderExpressionTransfer(string openQuote = null, string closeQuote = null)
    {
        _sqlOrder = new List<(string, OrderByType)>();
        _openQuote = openQuote;
        _closeQuote = closeQuote;
    }

    public string SqlCmd
    {
        get
        {
            // With no entries, Orders is empty and nothing is added to the query.
            if (Orders.Length <= 0) return string.Empty;
            return $" ORDER BY {Orders}";
        }
    }

    internal string Orders
    {
        get
        {
            // Ascending entries are written bare and any other direction gets " DESC", e.g.
            // [("name",Asc),("age",Desc)] gives "name,age DESC".
            var orders = _sqlOrder.Select(s => s.Item2 != OrderByType.Asc ? $"{s.Item1} DESC" : s.Item1 ?? "");
            return string.Join(",", orders);
        }
    }

    public IOrderExpressionTransfer<T> OrderBy(string orderByString, object param = null)
    {
        _sqlOrder.Add(new(orderByString, OrderByType.Asc));
        return this;
    }

    public IOrderExpressionTransfer<T> OrderBy<TProperty>(Expression<Func<T, TProperty>> prop)
    {
        var orderName = GetField(prop);
        _sqlOrder.Add(new(orderName, OrderByType.Asc));
        return this;
    }

    public IOrderExpressionTransfer<T> OrderByDescing<TProperty>(Expression<Func<T, TProperty>> prop)
    {
        var orderName = GetField(prop);
        _sqlOrder.Add(new(orderName, OrderByType.Desc));
        return this;
    }

    private string GetField<TProperty>(Expression<Func<T, TProperty>> prop)
    {
        switch (prop.Body)
        {
            case MemberExpression expression:
                return GetField(expression);
            // A unary body appears when the member is converted or boxed, e.g. x => (object)x.Id;
            // its operand is used as the member.
            case UnaryExpression unaryExpression:
                return GetField(unaryExpression.Operand as MemberExpression);
            default:
                throw new NotSupportedException($"the expression {prop} not be support for orderby");
        }
    }
    private string GetField(MemberExpression me)
    {
        var fieldName = me.Member.Name;
        if (DefaultTypeMap.MatchNamesWithUnderscores)
            fieldName = fieldName.ToSnake();
        // A null quote concatenates as empty, so without quotes the bare name is returned.
        return _openQuote + fieldName + _closeQuote;
    }
}

/*
 * Translates predicate lambdas over T into WHERE text plus a DynamicParameters set of values. And
 * and Or add a joiner when text exists, then walk the expression with the visitor overrides, all
 * writing to one shared StringBuilder. Members of the lambda parameter become columns, constants
 * and captured values become named parameters, and binary nodes and method calls become operators,
 * IN, LIKE and IS NULL forms. The callNot flag carries a pending negation from VisitUnary to the
 * next translation that reads it, so nodes must be visited in tree order. The string overloads
 * append or replace hand-written conditions and merge their parameters.
 */
namespace Dapper.Smoothie;

using System;
using System.Text;
using System.Linq;
using System.Linq.Expressions;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// the sql where expression parser
/// </summary>
/// <typeparam name="T"></typeparam>
public class WhereExpressionTransfer<T> : ExpressionVisitor, IWhereExpressionTransfer<T>
{
    private readonly StringBuilder _sqlWhere;
    private readonly string _openQuote;
    private readonly string _closeQuote;
    private readonly string _parameterPrefix = "@";
    /// <summary>
    /// Set by VisitMember to the last column written; SetParam names the next value after it, so a
    /// column must be visited before its value.
    /// </summary>
    private string _fieldName;

    private string ParamName => _parameterPrefix + _fieldName;

    /// <summary>
    /// Values accumulate across every call; nothing in this class clears it.
    /// </summary>
    public DynamicParameters Params { get; }
    /// <summary>
    /// Optional replacement for value.GetHashCode() when building parameter-name suffixes.
    /// </summary>
    internal Func<object, int> HashCodeFunc;

    public WhereExpressionTransfer(string openQuote = null, string closeQuote = null)
    {
        _sqlWhere = new StringBuilder(100);
        Params = new DynamicParameters();
        _openQuote = openQuote;
        _closeQuote = closeQuote;
    }

    public string SqlCmd
    {
        get
        {
            if (Where.Length <= 0) return "";
            return $" WHERE {Where} ";
        }
    }

    internal string Where => _sqlWhere.ToString();

    public IWhereExpressionTransfer<T> And(Expression<Func<T, bool>> expression)
    {
        // Chained calls are joined flatly with no extra grouping, so across calls SQL evaluates
        // AND before OR, e.g. (A) OR (B) AND (C).
        if (_sqlWhere.Length > 0)
            _sqlWhere.Append(" AND ");
        ResolveExpression(expression);
        return this;
    }

    public IWhereExpressionTransfer<T> Or(Expression<Func<T, bool>> expression)
    {
        if (_sqlWhere.Length > 0)
            _sqlWhere.Append(" OR ");
        ResolveExpression(expression);
        return this;
    }

    /// <summary>
    /// set value to sql condition and save the value to Params that later for dapper query
    /// </summary>
    /// <param name="value"></param>
    private void SetParam(object value)
    {
        // A null value is written as the literal NULL and adds no parameter.
        if (value == null)
        {
            _sqlWhere.Append("NULL");
        }
        else
        {
            if (_sqlWhere.Length == 0) return;
            var hashCode = HashCodeFunc == null ? value.GetHashCode() : HashCodeFunc(value);
            // The name is column_hash with a minus turned into an underscore, e.g. column age with
            // value 30 gives @age_30, and -5 gives @age__5.
            var poststr = hashCode < 0 ? hashCode.ToString().Replace("-", "_") : hashCode.ToString();
            // When the name exists with a different value, underscores are appended until the name
            // is free or already holds an equal value, so equal values share one parameter.
            while (Params.ParameterNames.Contains(_fieldName + "_" + poststr) && !Equals(Params.Get<object>(_fieldName + "_" + poststr), value))
                poststr += "_";
            _sqlWhere.Append(ParamName).Append('_').Append(poststr);
            // The add is skipped when the loop landed on an existing name with an equal value.
            if (!Params.ParameterNames.Contains(_fieldName + "_" + poststr))
                Params.Add(_fieldName + "_" + poststr, value);
        }
    }

    public void ResolveSql(string sqlCondition, object param = null)
    {
        // Replaces all earlier text with the parenthesised condition; earlier Params stay.
        _sqlWhere.Clear();
        _sqlWhere.Append('(').Append(sqlCondition).Append(')');
        if (param != null)
            Params.AddDynamicParams(param);
    }

    public void ResolveExpression(Expression<Func<T, bool>> expression)
    {
        // Resetting stops a negation left over from a previous expression from reaching this one.
        callNot = false;
        Visit(expression.Body);
        if (expression.Body.Type != typeof(bool)) return;
        // A bare bool column body, x => x.IsActive, is compared with true, giving
        // is_active=@is_active_1 since true hashes to 1.
        if (expression.Body.NodeType == ExpressionType.MemberAccess)
        {
            _sqlWhere.Append("=");
            SetParam(true);
        }

        // A negated bare column, x => !x.IsActive, is compared with false instead.
        if (expression.Body.NodeType == ExpressionType.Not)
        {
            if (expression.Body is UnaryExpression unaryExpression && unaryExpression.Operand is MemberExpression)
            {
                _sqlWhere.Append("=");
                SetParam(false);
            }
        }
    }

    protected override Expression VisitBinary(BinaryExpression node)
    {
        // A pending negation wraps the whole comparison in NOT ( ... ) and is cleared so it does
        // not reach the operands.
        _sqlWhere.Append(callNot ? "NOT (" : "(");
        callNot = false;
        VisitOperand(node, node.Left);
        // A negation left pending by the left operand goes to the operator, then is cleared before
        // the right side. For example, x.Age > 3 writes (age>@age_3).
        _sqlWhere.Append(node.TransferExpressionType(callNot));
        callNot = false;
        VisitOperand(node, node.Right);
        _sqlWhere.Append(")");
        return node;
    }

    /// <summary>
    /// a bool field (or its negation) of AND/OR is compared with true (false): `a.IsX && !a.IsY` => `is_x`=true AND `is_y`=false
    /// </summary>
    private void VisitOperand(BinaryExpression node, Expression operand)
    {
        Visit(operand);
        var field = operand is UnaryExpression { NodeType: ExpressionType.Not } not ? not.Operand : operand;
        // Only columns of the lambda parameter are compared; a captured bool was already written
        // as a parameter by VisitMember.
        if ((node.NodeType == ExpressionType.AndAlso || node.NodeType == ExpressionType.OrElse) && field is MemberExpression { Expression: ParameterExpression } && field.Type == typeof(bool))
        {
            _sqlWhere.Append("=");
            SetParam(field == operand);
        }
    }

    private Type leftType;
    /// <summary>
    /// Cleared at the start of ResolveExpression and inside VisitBinary; the Equals, IN and LIKE
    /// translations read it without clearing it.
    /// </summary>
    private bool callNot = false;

    protected override Expression VisitUnary(UnaryExpression node)
    {
        if (node.NodeType == ExpressionType.Not)
            callNot = true;
        if (node.Operand is MemberExpression me) leftType = me.Type;
        return base.VisitUnary(node);
    }

    protected override Expression VisitConstant(ConstantExpression node)
    {
        // Constants become parameters named after the column visited just before them.
        SetParam(node.Value);
        return node;
    }

    protected override Expression VisitMember(MemberExpression node)
    {
        // Other members, such as captured variables or static properties, are evaluated and
        // written as a parameter under the last column name.
        if (node.Expression?.NodeType == ExpressionType.Parameter)
        {
            _fieldName = node.Member.Name;
            if (DefaultTypeMap.MatchNamesWithUnderscores)
                _fieldName = _fieldName.ToSnake();
            _sqlWhere.Append(_openQuote).Append(_fieldName).Append(_closeQuote);
        }
        else
        {
            SetParam(node.ExpressionValue());
        }

        return node;
    }

    protected override Expression VisitMethodCall(MethodCallExpression node)
    {
        // Equals is matched on name only, before collection and string checks, so x.Name.Equals(v)
        // gives (name=@name_...).
        if (node.Method.Name == "Equals")
        {
            _sqlWhere.Append("(");
            AppendEquals(node);
            _sqlWhere.Append(")");
            return node;
        }

        //实际上，如果一个类型实现的接口IEnumerable（注意不是IEnumerable<T>)，那么它本身一般也就是从List<T>等派生
        if (typeof(IEnumerable).IsAssignableFrom(node.Method.DeclaringType) ||
            node.Method.DeclaringType.Equals(typeof(Enumerable)))
        {
            if (node.Method.DeclaringType != typeof(string))
            {
                if (node.Method.Name == "Contains")
                {
                    AppendIn(node);
                    return node;
                }
            }
        }

        // Any other string method goes to LIKE, where names other than StartsWith, EndsWith and
        // Contains throw.
        if (node.Method.DeclaringType == typeof(string))
        {
            _sqlWhere.Append("(");
            AppendStringLike(node);
            _sqlWhere.Append(")");
            return node;
        }

        // Remaining calls are evaluated as values, e.g. DateTime.Now.AddDays(-1) becomes a
        // parameter.
        SetParam(node.ExpressionValue());
        return node;
    }

    /// <summary>
    /// cs `str1.Equals(str2) => sql `columnName`='str2'
    /// </summary>
    /// <param name="node"></param>
    private void AppendEquals(MethodCallExpression node)
    {
        // Visiting the object writes the column and sets _fieldName before the argument is
        // evaluated and parameterised.
        Visit(node.Object);
        if (callNot)
            _sqlWhere.Append("!");
        _sqlWhere.Append("=");
        SetParam(node.Arguments[0].ExpressionValue());
    }

    /// <summary>
    /// e.g. names.contain(a.name)
    /// </summary>
    /// <param name="node"></param>
    private void AppendIn(MethodCallExpression node)
    {
        _sqlWhere.Append("(");
        // Static Enumerable.Contains carries the collection in Arguments[0] and the item in
        // Arguments[1]; instance Contains has the collection as Object and the item in
        // Arguments[0].
        var arrayValue = node.Object == null ? (node.Arguments[0].ExpressionValue() as IEnumerable).Cast<object>() : (node.Object.ExpressionValue() as IEnumerable).Cast<object>();
        // Empty collections become a constant test and single items become = or IS NULL; larger
        // ones become IN with one array parameter.
        if (!arrayValue.Any())
        {
            AppendInForEmpty();
        }
        else if (arrayValue.Count() == 1)
        {
            AppendInForOnlyOneItem(node, arrayValue);
        }
        else
        {
            AppendInForNormal(node, arrayValue);
        }

        _sqlWhere.Append(")");
    }

    private void AppendInForNormal(MethodCallExpression node, IEnumerable<object> arrayValue)
    {
        Visit(node.Object == null ? node.Arguments[1] : node.Arguments[0]);
        if (callNot)
            _sqlWhere.Append(" NOT");
        _sqlWhere.Append(" IN ");
        // The array parameter follows IN with no parentheses, using Dapper's list expansion, e.g.
        // ids {1,2} gives (id IN @id_...).
        SetParam(arrayValue.ToArray());
    }

    private void AppendInForOnlyOneItem(MethodCallExpression node, IEnumerable<object> arrayValue)
    {
        Visit(node.Object == null ? node.Arguments[1] : node.Arguments[0]);
        dynamic firstValue = arrayValue.First();
        // A single null item becomes IS NULL or IS Not NULL, since = NULL would not match.
        if (firstValue == null)
        {
            if (callNot)
                _sqlWhere.Append(" IS Not NULL");
            else
                _sqlWhere.Append(" IS NULL");
        }
        else
        {
            if (callNot)
                _sqlWhere.Append("!");
            _sqlWhere.Append("=");
            SetParam(firstValue);
        }
    }

    private void AppendInForEmpty()
    {
        // Membership in an empty set is never true, so 1=2; negated it is always true, so 1=1.
        if (callNot)
        {
            _sqlWhere.Append("1=1");
        }
        else
        {
            _sqlWhere.Append("1=2");
        }
    }

    private void AppendStringLike(MethodCallExpression node)
    {
        Visit(node.Object);
        if (callNot)
            _sqlWhere.Append(" NOT");
        var value = node.Arguments[0].ExpressionValue() as string;
        _sqlWhere.Append(" LIKE ");
        switch (node.Method.Name)
        {
            case "StartsWith":
                // E.g. x.Name.StartsWith("Jo") writes name LIKE @name_... holding "Jo%".
                SetParam($"{value}%");
                break;
            case "EndsWith":
                SetParam($"%{value}");
                break;
            case "Contains":
                SetParam($"%{value}%");
                break;
            default:
                throw new NotSupportedException($"the expression is no support the function {node.Method.Name} of string");
        }
    }

    public static string GetSafeString(string value)
    {
        // Doubles single quotes for a SQL string literal, e.g. O'Brien becomes O''Brien.
        return value.Replace("'", "''");
    }

    //手动指定Sql
    public IWhereExpressionTransfer<T> And(string sqlCondition, object param = null)
    {
        var hasCondition = _sqlWhere.Length > 0;
        // The condition is parenthesised so its own OR or AND keeps its grouping next to earlier
        // text.
        _sqlWhere.Append(hasCondition ? " AND (" : "(");
        _sqlWhere.Append(sqlCondition);
        _sqlWhere.Append(')');
        if (param != null)
            Params.AddDynamicParams(param);
        return this;
    }

    public IWhereExpressionTransfer<T> Or(string sqlCondition, object param = null)
    {
        var hasCondition = _sqlWhere.Length > 0;
        _sqlWhere.Append(hasCondition ? " OR (" : "(");
        _sqlWhere.Append(sqlCondition);
        _sqlWhere.Append(')');
        if (param != null)
            Params.AddDynamicParams(param);
        return this;
    }

    /// <summary>
    /// Clear current Where conditions
    /// </summary>
    /// <param name="sqlCondition"></param>
    /// <param name="param"></param>
    /// <returns></returns>
    IWhereExpressionTransfer<T> IWhereExpressionTransfer<T>.Where(string sqlCondition, object param)
    {
        // Replaces all earlier text with the condition unwrapped; earlier Params stay.
        _sqlWhere.Clear();
        _sqlWhere.Append(sqlCondition);
        if (param != null)
            Params.AddDynamicParams(param);
        return this;
    }
}

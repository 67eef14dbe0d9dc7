/*
 * Keeps the column list for a SELECT, quoted and optionally snake-cased like other column names.
 * Fields fills the list from every cached property of T when it is empty. A lambda Select replaces
 * the list with one column. Select<TResult>() or Select(Type) replaces it with every property of
 * that type. The list persists between reads, so Fields returns the latest selection.
 */
namespace Dapper.Smoothie;

using System;
using System.Linq.Expressions;
using System.Collections.Generic;

class SelectExpressionTransfer<T> : ISelectExpressionTransfer<T>
{
    private readonly List<string> _fieldsList;
    private readonly string _openQuote;
    private readonly string _closeQuote;

    internal SelectExpressionTransfer(string openQuote = null, string closeQuote = null)
    {
        _fieldsList = new List<string>();
        _openQuote = openQuote;
        _closeQuote = closeQuote;
    }

    private void InitDefaultFields()
    {
        GetFieldsOfType(typeof(T));
    }

    private void GetFieldsOfType(Type type)
    {
        // Clearing first makes each type selection replace the previous list instead of extending
        // it.
        _fieldsList.Clear();
        // The column set and order follow whatever SqlMapperExtensions.TypePropertiesCache returns
        // for the type.
        var propertyInfos = SqlMapperExtensions.TypePropertiesCache(type);
        foreach (var propertyInfo in propertyInfos)
        {
            var attributeName = propertyInfo.Name;
            if (DefaultTypeMap.MatchNamesWithUnderscores)
                attributeName = attributeName.ToSnake();
            _fieldsList.Add(_openQuote + attributeName + _closeQuote);
        }
    }

    public string Fields
    {
        get
        {
            // An empty list means "all of T", so selecting a type with no properties still yields
            // T's columns here.
            if (_fieldsList.Count == 0)
                InitDefaultFields();
            return string.Join(",", _fieldsList);
        }
    }

    private string GetField<TProperty>(Expression<Func<T, TProperty>> prop)
    {
        switch (prop.Body)
        {
            case MemberExpression expression:
                return GetField(expression);
            case UnaryExpression unaryExpression:
                return GetField(unaryExpression.Operand as MemberExpression);
            default:
                throw new NotSupportedException($"the expression {prop} not be support for select");
        }
    }
    private string GetField(MemberExpression me)
    {
        var fieldName = me.Member.Name;
        if (DefaultTypeMap.MatchNamesWithUnderscores)
            fieldName = fieldName.ToSnake();
        return _openQuote + fieldName + _closeQuote;
    }

    public void Select<TProperty>(Expression<Func<T, TProperty>> field)
    {
        // Only one lambda column is kept: a second Select(x => ...) replaces the first.
        _fieldsList.Clear();
        _fieldsList.Add(GetField(field));
    }

    public void Select<TResult>()
    {
        GetFieldsOfType(typeof(TResult));
    }

    public void Select(Type type)
    {
        GetFieldsOfType(type);
    }
}

using System;
using System.Linq.Expressions;

namespace Dapper.Smoothie
{
    /// <summary>
    /// 条件构造器
    /// </summary>
    public interface IWhereExpressionTransfer<T>
    {
        /// <summary>
        /// 参数
        /// </summary>
        DynamicParameters Params { get; }

        /// <summary>
        /// 生成 sql
        /// </summary>
        string SqlCmd { get; }

        /// <summary>
        /// lambda 表达式解析
        /// </summary>
        void ResolveExpression(Expression<Func<T, bool>> expression);

        /// <summary>
        /// Sql 语句解析
        /// </summary>
        void ResolveSql(string sqlCondition, object param = null);

        /// <summary>
        /// 添加 and （并且）条件
        /// </summary>
        IWhereExpressionTransfer<T> And(Expression<Func<T, bool>> expression);

        /// <summary>
        /// 添加 or (或者)条件
        /// </summary>
        IWhereExpressionTransfer<T> Or(Expression<Func<T, bool>> expression);

        /// <summary>
        /// 添加 and （并且）条件
        /// </summary>
        IWhereExpressionTransfer<T> And(string sqlCondition, object param = null);

        /// <summary>
        /// 添加 or (或者)条件
        /// </summary>
        IWhereExpressionTransfer<T> Or(string sqlCondition, object param = null);

        /// <summary>
        /// 添加 and （并且）条件，别名没特殊意义，就是 And
        /// </summary>
        IWhereExpressionTransfer<T> Where(string sqlCondition, object param = null);
    }
}

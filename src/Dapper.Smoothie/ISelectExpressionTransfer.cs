using System;
using System.Linq.Expressions;

namespace Dapper.Smoothie
{
    /// <summary>
    /// 查询构造器
    /// </summary>
    public interface ISelectExpressionTransfer<T>
    {
        /// <summary>
        /// 生成 sql 字符串, 除 params 参数外的所有sql
        /// </summary>
        string Fields { get; }

        /// <summary>
        /// 选择查询字段
        /// </summary>
        void Select<TProperty>(Expression<Func<T, TProperty>> field);

        /// <summary>
        /// 选择查询字段
        /// </summary>
        void Select<TResult>();

        /// <summary>
        /// 选择查询字段
        /// </summary>
        void Select(Type type);
    }
}

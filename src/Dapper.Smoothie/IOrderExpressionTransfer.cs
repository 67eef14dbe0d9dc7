using System;
using System.Linq.Expressions;

namespace Dapper.Smoothie
{
    /// <summary>
    /// 排序（查询）构造器
    /// </summary>
    public interface IOrderExpressionTransfer<T>
    {
        /// <summary>
        /// 生成 sql 字符串, 除 params 参数外的所有sql
        /// </summary>
        string SqlCmd { get; }

        /// <summary>
        /// 按属性指定排序（顺序）
        /// </summary>
        IOrderExpressionTransfer<T> OrderBy<TProperty>(Expression<Func<T, TProperty>> field);

        /// <summary>
        /// 按属性指定排序（倒序）
        /// </summary>
        IOrderExpressionTransfer<T> OrderByDescing<TProperty>(Expression<Func<T, TProperty>> field);

        /// <summary>
        /// 指定排序 
        /// </summary>
        IOrderExpressionTransfer<T> OrderBy(string orderByString, object param = null);
    }
}

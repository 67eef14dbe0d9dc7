using System;
using System.Linq.Expressions;

namespace Dapper.Smoothie
{
    /// <summary>
    /// The dbset contract.
    /// </summary>
    /// <typeparam name="T">The type.</typeparam>
    /// <typeparam name="TDbSet">The dbset type.</typeparam>
    public interface IDbSet<T, TDbSet>
    {
        /// <summary>
        /// Adds the specifed condition.
        /// </summary>
        /// <param name="where">The where condition expression.</param>
        TDbSet Where(Expression<Func<T, bool>> where);

        /// <summary>
        /// Adds the specifed condition.
        /// </summary>
        /// <param name="where">The and condition expression.</param>
        TDbSet And(Expression<Func<T, bool>> where);

        /// <summary>
        /// Adds the specifed condition.
        /// </summary>
        /// <param name="where">The or condition expression.</param>
        TDbSet Or(Expression<Func<T, bool>> where);

        /// <summary>
        /// Sets the table name.
        /// </summary>
        /// <param name="tableName">The table name.</param>
        TDbSet TableName(string tableName);

        /// <summary>
        /// If exists the specifed table.
        /// </summary>
        /// <param name="where">The condition expression.</param>
        /// <param name="tableName">The table name.</param>
        TDbSet IfExists<TOther>(Expression<Func<TOther, bool>> where, string tableName = null);

        /// <summary>
        /// If not exists the specifed table.
        /// </summary>
        /// <param name="where"> The condition expression.</param>
        /// <param name="tableName">The table name.</param>
        TDbSet IfNotExists<TOther>(Expression<Func<TOther, bool>> where, string tableName = null);
    }
}

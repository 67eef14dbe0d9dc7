using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace Dapper.Smoothie
{
    /// <summary>
    /// Sql 数据库支持
    /// </summary>
    public interface ISqlAdapter
    {
        /// <summary>
        /// Inserts into the database, returning the Id of the row created.
        /// </summary>
        Task<int> InsertAsync(IDbConnection connection, IDbTransaction transaction, int? commandTimeout, string tableName, string columnList, string parameterList, IEnumerable<PropertyInfo> keyProperties, object entityToInsert);

        /// <summary>
        /// 条件表达式转换器实例
        /// </summary>
        IWhereExpressionTransfer<T> WhereTransfer<T>();

        /// <summary>
        /// 排序表达式转换器实例
        /// </summary>
        IOrderExpressionTransfer<T> OrderByTransfer<T>();

        /// <summary>
        /// 选择表达式转换器实例
        /// </summary>
        ISelectExpressionTransfer<T> SelectTransfer<T>();

        /// <summary>
        /// 格式化指定分条数 &amp; 偏移量 sql （例如 sqlserver:OFFSET 50 ROWS FETCH NEXT 25 ROWS ONLY; pgsql:LIMIT {Limit} OFFSET {Offset};）
        /// </summary>
        string SqlFormatByLimit(int limit, int offset);

        /// <summary>
        /// Inserts into the database, returning the Id of the row created.
        /// </summary>
        int Insert(IDbConnection connection, IDbTransaction transaction, int? commandTimeout, string tableName, string columnList, string parameterList, IEnumerable<PropertyInfo> keyProperties, object entityToInsert);

        /// <summary>
        /// 添加参数（字段名） sql，例如：@"{columnName}"
        /// </summary>
        void AppendColumnName(StringBuilder sb, string columnName);

        /// <summary>
        /// 添加参数（字段名，参数）sql，例如：@"{columnName} = @{columnName}"
        /// </summary>
        void AppendColumnNameEqualsValue(StringBuilder sb, string columnName);
    }
}

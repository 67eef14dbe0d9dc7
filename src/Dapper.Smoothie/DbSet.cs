/*
 * Builds and runs SQL for one mapped table from a chain of calls on a DbSet<T>. Builder calls
 * (Where, And, Or, OrderBy, Limit, Set, TableName and the IfExists/IfNotExists guards) only record
 * state: the where, order and select transfers, the SET dictionary, the guard text and the limit
 * format. Each terminal method reads that state through SqlTableName, SqlWhere, SqlOrderBy and
 * SqlParams, joins it into one command string and passes it with the shared parameter bag to
 * Dapper's IDbConnection extensions. Dialect pieces such as column quoting, limit wrapping and the
 * transfers themselves come from the adapter picked for the connection in the constructor. Guard
 * text is fixed at the moment IfExists or IfNotExists runs, so the table name, conditions and
 * Limit meant to shape it must be set first. The Then family runs a caller's delegate only while
 * the guard predicate holds, and a guarded Insert runs that check and the insert inside one
 * transaction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;

namespace Dapper.Smoothie
{
    public class DbSet<T>
    {
        /// <summary>
        /// Connection that every terminal method runs on; only a guarded Insert or InsertAsync
        /// opens or closes it, and only when it was closed on entry.
        /// </summary>
        protected readonly IDbConnection _dbConnection;
        /// <summary>
        /// Dialect adapter looked up from the connection; it supplies the transfers, column-name
        /// quoting, the limit format and the guarded insert itself.
        /// </summary>
        protected readonly ISqlAdapter _sqlAdapter;
        /// <summary>
        /// Holds the where-clause text and its parameters; SqlWhere appends " AND " directly to its
        /// SqlCmd, so that text is used as a complete clause that already carries its own WHERE
        /// keyword.
        /// </summary>
        protected readonly IWhereExpressionTransfer<T> _whereTransfer;
        /// <summary>
        /// Supplies the column list for SELECT; projection and aggregate methods call Select on it
        /// just before they read Fields.
        /// </summary>
        protected readonly ISelectExpressionTransfer<T> _selectTransfer;
        /// <summary>
        /// EXISTS or NOT EXISTS predicate without a leading WHERE; null or whitespace means no
        /// guard, and the guard methods throw if it is already set, so it is written at most once
        /// per instance.
        /// </summary>
        protected string _sqlWhereExists;
        /// <summary>
        /// True only after the parameterless IfExists/IfNotExists; their predicate already embeds
        /// this set's own where clause, so SqlWhere then uses the predicate in place of that clause
        /// instead of ANDing the two.
        /// </summary>
        protected bool _overrideWhereToWhereExists;
        /// <summary>
        /// Column name to new value for Update; keys pass through GetFieldName, so calling Set
        /// twice for the same column keeps only the last value.
        /// </summary>
        protected readonly Dictionary<string, object> _setValues;
        private readonly IOrderExpressionTransfer<T> _orderbyTransfer;

        /// <summary>
        /// Table-name override from TableName; null or whitespace makes SqlTableName fall back to
        /// the name mapped for T.
        /// </summary>
        protected string _sqlTableName;
        
        /// <summary>
        /// Removes the rows matched by SqlWhere; with no Where and no guard, SqlWhere adds nothing,
        /// so the statement has no filter and removes every row. Order and Limit are not part of
        /// the statement.
        /// </summary>
        public int Delete(IDbTransaction transaction = null, int? commandTimeout = null) {
            string sqlCmd = $"DELETE FROM {SqlTableName + SqlWhere}";
            return _dbConnection.Execute(sqlCmd, SqlParams, transaction, commandTimeout);
            
        }

        /// <summary>
        /// Async form of Delete; builds the same statement and returns Dapper's task of the
        /// affected-row count.
        /// </summary>
        public Task<int> DeleteAsync(IDbTransaction transaction = null, int? commandTimeout = null) {
            string sqlCmd = $"DELETE FROM {SqlTableName + SqlWhere}";
            return _dbConnection.ExecuteAsync(sqlCmd, SqlParams, transaction, commandTimeout);

        }



        /// <summary>
        /// Inserts one entity, optionally behind an IfExists/IfNotExists guard. Without a guard it
        /// defers to the Insert extension. With a guard it builds its own column and parameter
        /// lists and runs the guard check and the adapter insert in one transaction. It returns the
        /// adapter's result when the guard holds and 0 when it does not.
        /// </summary>
        public int Insert(T entity, IDbTransaction transaction = null, int? commandTimeout = null) {

   

            // An insert has no existing row to filter, so a plain Where is rejected; only the
            // guard is accepted as a condition.
            if (!string.IsNullOrWhiteSpace(_whereTransfer.SqlCmd)) {
                throw new NotSupportedException("not support WHERE expression when insert");
            }

            // No guard: the whole call is the Insert extension's single-row insert, and its return
            // value is passed straight back.
            if (string.IsNullOrWhiteSpace(_sqlWhereExists)) {

                return _dbConnection.Insert(entity, transaction, commandTimeout);
            }

            // have conditions
            var type = typeof(T);
            var sbColumnList = new StringBuilder(null);

            var allProperties = SqlMapperExtensions.TypePropertiesCache(type);
            var keyProperties = SqlMapperExtensions.KeyPropertiesCache(type);
            var computedProperties = SqlMapperExtensions.ComputedPropertiesCache(type);
            // Key and computed columns are left out of the column list; for properties Id (key),
            // Name, Age and a computed Created, only Name and Age remain.
            var allPropertiesExceptKeyAndComputed = allProperties.Except(keyProperties.Union(computedProperties)).ToList();

            var sbParameterList = new StringBuilder(null);
            // Column names are quoted by the adapter, while parameter names are plain "@" plus the
            // property name so Dapper binds them from the entity's properties.
            for (var i = 0; i < allPropertiesExceptKeyAndComputed.Count; i++) {
                var property = allPropertiesExceptKeyAndComputed[i];
                _sqlAdapter.AppendColumnName(sbColumnList, property.Name);

                sbParameterList.AppendFormat("@{0}", property.Name);
                // A separator goes only between items; with Name and Age the lists become "<Name>,
                // <Age>" (quoted by the adapter) and "@Name, @Age", with no trailing comma.
                if (i < allPropertiesExceptKeyAndComputed.Count - 1) {
                    sbColumnList.Append(", ");
                    sbParameterList.Append(", ");
                }
            }



            // Stays 0 when the guard fails, because the delegate that assigns it never runs.
            int returnVal = 0;

            // Records whether this method owns the transaction and whether it opened the
            // connection, so cleanup undoes only what was done here and leaves a caller's
            // transaction for the caller to commit.
            var isNewTransaction = transaction == null;
            var wasClosed = _dbConnection.State == ConnectionState.Closed;

            if (isNewTransaction) {
                if (wasClosed)
                    _dbConnection.Open();

                // BeginTransaction needs an open connection, which is why the connection is opened
                // on the line before.
                transaction = _dbConnection.BeginTransaction();
            }

            try {
                // The guard SELECT and the insert both run inside the same transaction. The
                // delegate ignores its arguments and uses the captured transaction and
                // commandTimeout; the Then call passes no timeout, so the guard query runs with
                // the default one.
                Then((_, _) => {
                    returnVal = _sqlAdapter.Insert(_dbConnection, transaction, commandTimeout, SqlTableName, sbColumnList.ToString(), sbParameterList.ToString(), keyProperties, entity);
                    return returnVal;
                }, transaction);

                // Commits only a transaction created here; a caller-supplied transaction is
                // committed or rolled back by the caller.
                if (isNewTransaction)
                    transaction.Commit();
            }
            catch {
                // Any failure in the guard or the insert rolls back the owned transaction, then
                // "throw;" rethrows with the original stack trace.
                if (isNewTransaction)
                    transaction.Rollback();
                throw;
            }
            finally {
                // The owned transaction is disposed in every case, and the connection is closed
                // only if it was closed on entry, so the caller finds it in the state it was in
                // before the call.
                if (isNewTransaction) {
                    transaction.Dispose();
                    if (wasClosed) {
                        _dbConnection.Close();
                    }
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Async counterpart of Insert with the same checks, column lists, transaction ownership
        /// and return rules; the guarded insert goes through the adapter's InsertAsync and
        /// ThenAsync.
        /// </summary>
        public async Task<int> InsertAsync(T entity, IDbTransaction transaction = null, int? commandTimeout = null) {
            if (!string.IsNullOrWhiteSpace(_whereTransfer.SqlCmd)) {
                throw new NotSupportedException("not support WHERE expression when insert");
            }

            if (string.IsNullOrWhiteSpace(_sqlWhereExists)) {

                // Without a guard this returns the result of the same Insert extension call that
                // Insert uses.
                return _dbConnection.Insert(entity, transaction, commandTimeout);
            }



            // have conditions
            var type = typeof(T);
            var sbColumnList = new StringBuilder(null);

            var allProperties = SqlMapperExtensions.TypePropertiesCache(type);
            var keyProperties = SqlMapperExtensions.KeyPropertiesCache(type);
            var computedProperties = SqlMapperExtensions.ComputedPropertiesCache(type);
            var allPropertiesExceptKeyAndComputed = allProperties.Except(keyProperties.Union(computedProperties)).ToList();

            var sbParameterList = new StringBuilder(null);
            for (var i = 0; i < allPropertiesExceptKeyAndComputed.Count; i++) {
                var property = allPropertiesExceptKeyAndComputed[i];
                _sqlAdapter.AppendColumnName(sbColumnList, property.Name);

                sbParameterList.AppendFormat("@{0}", property.Name);
                if (i < allPropertiesExceptKeyAndComputed.Count - 1) {
                    sbColumnList.Append(", ");
                    sbParameterList.Append(", ");
                }
            }



            int returnVal = 0;

            var isNewTransaction = transaction == null;
            var wasClosed = _dbConnection.State == ConnectionState.Closed;

            if (isNewTransaction) {
                if (wasClosed)
                    _dbConnection.Open();

                transaction = _dbConnection.BeginTransaction();
            }

            try {
                // Awaits the guard check and the adapter insert inside the shared transaction;
                // returnVal is assigned only when the guard passes.
                await ThenAsync(async (_, _) => {
                    returnVal = await _sqlAdapter.InsertAsync(_dbConnection, transaction, commandTimeout, SqlTableName, sbColumnList.ToString(), sbParameterList.ToString(), keyProperties, entity).ConfigureAwait(false);
                    return returnVal;
                }, transaction).ConfigureAwait(false);

                if (isNewTransaction)
                    transaction.Commit();
            }
            catch {
                if (isNewTransaction)
                    transaction.Rollback();
                throw;
            }
            finally {
                if (isNewTransaction) {
                    transaction.Dispose();
                    if (wasClosed) {
                        _dbConnection.Close();
                    }
                }
            }

            return returnVal;
        }



        /// <summary>
        /// Records a column assignment for a later Update or UpdateAsync and returns the same
        /// instance for chaining.
        /// </summary>
        public DbSet<T> Set(Expression<Func<T, object>> fieldExpression, object value) {
            var field = GetFieldName(fieldExpression);
            _setValues[field] = value;
            return this;
        }

        /// <summary>
        /// Turns a property selector into the column name used both as the SET column and as the
        /// parameter name.
        /// </summary>
        private string GetFieldName(Expression<Func<T, object>> prop) {
            string fieldName;

            switch (prop.Body) {
                case MemberExpression simpleMemberExpression:
                    fieldName = simpleMemberExpression.Member.Name;
                    break;
                // For a value-type property, the lambda converting it to object wraps the member
                // access in a Convert node; for example, u => u.Age with an int Age arrives as a
                // UnaryExpression whose operand is u.Age.
                case UnaryExpression unaryExpression when unaryExpression.Operand is MemberExpression nestedMemberExpression:
                    fieldName = nestedMemberExpression.Member.Name;
                    break;
                // Anything other than a direct member access, such as a method call or a constant,
                // cannot name a column and is rejected.
                default:
                    throw new NotSupportedException(
                       $"the expression {prop} not be support for Set");
            }


            // When Dapper matches underscore names, the property name is converted with ToSnake so
            // the key agrees with underscore column names.
            if (DefaultTypeMap.MatchNamesWithUnderscores) {
                fieldName = fieldName.ToSnake();
            }
            return fieldName;

        }

        /// <summary>
        /// Updates the rows matched by SqlWhere with every value recorded by Set; with no Set it
        /// throws before touching the database, and with no Where or guard it updates every row.
        /// </summary>
        public int Update(IDbTransaction transaction = null, int? commandTimeout = null) {


            if (_setValues.Count == 0) {
                throw new NotSupportedException("not support Update when no one Set");
            }
            var sb = new System.Text.StringBuilder();
            sb.Append("UPDATE ").Append(SqlTableName).Append(" SET ");
            // A new DynamicParameters takes the where parameters first and then the Set values, so
            // the Set values are added to this bag and not to SqlParams.
            var param = new DynamicParameters();
            param.AddDynamicParams(SqlParams);

            foreach (var item in _setValues) {

                // The adapter writes the quoted column and its assignment, and each pair is
                // followed by one comma; the value binds under a parameter named by the same
                // dictionary key, added on the next lines.
                _sqlAdapter.AppendColumnNameEqualsValue(sb, item.Key);
                sb.Append(",");

                param.Add(item.Key, item.Value);
            }

            // Removes the comma left after the last assignment; with two Set calls the text ends
            // "..., <second assignment>," before trimming and "..., <second assignment>" after.
            var sqlCmd = sb.ToString().TrimEnd(',');
            // The where clause, including any guard, is appended after the SET list, which is
            // where SQL expects it in UPDATE.
            sqlCmd += SqlWhere;
            return _dbConnection.Execute(sqlCmd, param, transaction, commandTimeout);
        }

        /// <summary>
        /// Async form of Update with the same empty-Set rule, statement and parameter bag.
        /// </summary>
        public Task<int> UpdateAsync(IDbTransaction transaction = null, int? commandTimeout = null) {

            if (_setValues.Count == 0) {
                throw new NotSupportedException("not support Update when no one Set");
            }
            var sb = new System.Text.StringBuilder();
            sb.Append("UPDATE ").Append(SqlTableName).Append(" SET ");
            var param = new DynamicParameters();
            param.AddDynamicParams(SqlParams);

            foreach (var item in _setValues) {

                _sqlAdapter.AppendColumnNameEqualsValue(sb, item.Key);
                sb.Append(",");

                param.Add(item.Key, item.Value);
            }

            var sqlCmd = sb.ToString().TrimEnd(',');
            sqlCmd += SqlWhere;
            return _dbConnection.ExecuteAsync(sqlCmd, param, transaction, commandTimeout);


        }


        /// <summary>
        /// ORDER BY text from the order transfer, appended as is after the where clause by the
        /// query methods.
        /// </summary>
        internal string SqlOrderBy => _orderbyTransfer.SqlCmd;

        /// <summary>
        /// Combines the plain where clause with the guard predicate into the text that follows the
        /// table name in every command.
        /// </summary>
        internal string SqlWhere {
            get {
                string sqlcmd = _whereTransfer.SqlCmd;
                // No plain where: a guard alone becomes " WHERE <guard>", and with neither the
                // result is the transfer's empty or null text, which adds nothing when
                // concatenated.
                if (string.IsNullOrWhiteSpace(sqlcmd)) {
                    if (!string.IsNullOrWhiteSpace(_sqlWhereExists)) {
                        sqlcmd = " WHERE " + _sqlWhereExists;
                    }
                }
                else {
                    if (!string.IsNullOrWhiteSpace(_sqlWhereExists)) {
                        // Parameterless guard: its predicate already contains this where clause,
                        // so the result is only " WHERE <guard>".
                        if (_overrideWhereToWhereExists) {
                            sqlcmd = " WHERE " + _sqlWhereExists;
                        }
                        else {
                            // Guard on another type: both conditions must hold, giving "<where>
                            // AND <guard>", such as " WHERE ... AND EXISTS(SELECT * FROM Other
                            // WHERE ...)".
                            sqlcmd += " AND " + _sqlWhereExists;
                        }
                    }
                }

                return sqlcmd;
            }
        }

        /// <summary>
        /// The parameter bag passed with every command; IfExists&lt;TOther&gt;,
        /// IfNotExists&lt;TOther&gt; and OrderBy add their own parameters to it through this
        /// property.
        /// </summary>
        internal DynamicParameters SqlParams => _whereTransfer.Params;

        /// <summary>
        /// Resolved each time it is read, so a TableName call takes effect for every later command
        /// and for a guard built after it.
        /// </summary>
        internal string SqlTableName {
            get {
                if (!string.IsNullOrWhiteSpace(_sqlTableName)) {
                    return _sqlTableName;
                }
                var type = typeof(T);

                return SqlMapperExtensions.GetTableName(type);
            }
        }

        /// <summary>
        /// Requests the adapter and all three transfers once; the builder methods then mutate them
        /// over this instance's lifetime, so every terminal call sees the conditions added so far.
        /// </summary>
        public DbSet(IDbConnection dbConnection) {
            _dbConnection = dbConnection;
            _sqlAdapter = SqlMapperExtensions.GetAdpter(_dbConnection);
            _whereTransfer = _sqlAdapter.WhereTransfer<T>();
            _selectTransfer = _sqlAdapter.SelectTransfer<T>();
            _setValues = new Dictionary<string, object>();
            _orderbyTransfer = _sqlAdapter.OrderByTransfer<T>();
        }

        /// <summary>
        /// Adds a condition parsed from an expression tree, which the where transfer turns into SQL
        /// text and parameters.
        /// </summary>
        public DbSet<T> Where(Expression<Func<T, bool>> where) {
            _whereTransfer.ResolveExpression(where);
            return this;
        }

        /// <summary>
        /// Adds a raw SQL condition; param supplies the values for any placeholders in it.
        /// </summary>
        public DbSet<T> Where(string sqlCondition, object param = null) {
            _whereTransfer.ResolveSql(sqlCondition, param);
            return this;
        }

        /// <summary>
        /// Hands an additional expression condition to the where transfer's And.
        /// </summary>
        public DbSet<T> And(Expression<Func<T, bool>> where) {
            _whereTransfer.And(where);
            return this;
        }

        /// <summary>
        /// Hands an additional raw SQL condition, with its parameters, to the where transfer's And.
        /// </summary>
        public DbSet<T> And(string sqlCondition, object param = null) {
            _whereTransfer.And(sqlCondition, param);
            return this;
        }

        /// <summary>
        /// Hands an alternative expression condition to the where transfer's Or.
        /// </summary>
        public DbSet<T> Or(Expression<Func<T, bool>> where) {
            _whereTransfer.Or(where);
            return this;
        }

        /// <summary>
        /// Hands an alternative raw SQL condition, with its parameters, to the where transfer's Or.
        /// </summary>
        public DbSet<T> Or(string sqlCondition, object param = null) {
            _whereTransfer.Or(sqlCondition, param);
            return this;
        }

        /// <summary>
        /// Overrides the mapped table name; call it before IfExists or IfNotExists, because they
        /// copy the table name into the guard text when they run.
        /// </summary>
        public DbSet<T> TableName(string tableName) {
            _sqlTableName = tableName;
            return this;
        }

        /// <summary>
        /// Makes this set's own conditions the guard: the statement runs only when a matching row
        /// exists. The predicate is built from the current table, where clause and limit, and
        /// conditions added afterwards do not reach it.
        /// </summary>
        public DbSet<T> IfExists() {
            if (!string.IsNullOrWhiteSpace(_sqlWhereExists)) {
                throw new NotSupportedException("only support set IfExists or IfNotExists once");
            }
            // Without a Limit, the subquery is the table plus the plain where clause, and ORDER BY
            // is left out.
            if (string.IsNullOrWhiteSpace(SqlLimitFormat)) {
                _sqlWhereExists = "EXISTS(SELECT * FROM " + SqlTableName + _whereTransfer.SqlCmd + ")";
            }
            else {
                // With a Limit, SqlWhere still returns only the plain where clause because the
                // guard is empty at this point; ORDER BY is kept, as it decides which rows fall
                // inside the limit.
                var sql = FormatSqlByLimit($"SELECT * FROM {SqlTableName + SqlWhere + SqlOrderBy}");
                _sqlWhereExists = "EXISTS(" + sql + ")";
            }

            // Tells SqlWhere to use this predicate in place of the plain where clause, since the
            // predicate already contains it.
            _overrideWhereToWhereExists = true;
            return this;
        }

        /// <summary>
        /// Negated form of IfExists: same subquery rules, wrapped in NOT EXISTS, and the same
        /// replacement of the plain where clause.
        /// </summary>
        public DbSet<T> IfNotExists() {
            if (!string.IsNullOrWhiteSpace(_sqlWhereExists)) {
                throw new NotSupportedException("only support set IfExists or IfNotExists once");
            }
            if (string.IsNullOrWhiteSpace(SqlLimitFormat)) {
                _sqlWhereExists = "NOT EXISTS(SELECT * FROM " + SqlTableName + _whereTransfer.SqlCmd + ")";
            }
            else {
                var sql = FormatSqlByLimit($"SELECT * FROM {SqlTableName + SqlWhere + SqlOrderBy}");
                _sqlWhereExists = "NOT EXISTS(" + sql + ")";
            }
            _overrideWhereToWhereExists = true;
            return this;
        }

        /// <summary>
        /// Guards on rows of another entity type. The TOther table is either passed in or mapped,
        /// and the condition is parsed by a separate where transfer whose parameters are merged
        /// into this set's bag. The override flag stays false, so SqlWhere ANDs the guard onto this
        /// set's own where clause.
        /// </summary>
        public DbSet<T> IfExists<TOther>(Expression<Func<TOther, bool>> @where, string tableName = null) {
            if (!string.IsNullOrWhiteSpace(_sqlWhereExists)) {
                throw new NotSupportedException("only support set IfExists or IfNotExists once");
            }

            // A null or whitespace tableName falls back to the name mapped for TOther.
            if (string.IsNullOrWhiteSpace(tableName)) {
                var type = typeof(TOther);

                tableName = SqlMapperExtensions.GetTableName(type);
            }


            var whereTransfer = _sqlAdapter.WhereTransfer<TOther>();
            whereTransfer.ResolveExpression(@where);

            _sqlWhereExists = $"EXISTS(SELECT * FROM {tableName + whereTransfer.SqlCmd})";
            // Merges the other transfer's parameters into the shared bag so the guard's
            // placeholders bind when any statement that contains the guard runs.
            SqlParams.AddDynamicParams(whereTransfer.Params);

            return this;
        }

        /// <summary>
        /// Negated form of IfExists&lt;TOther&gt;, with the same table choice, parameter merge and
        /// AND combination.
        /// </summary>
        public DbSet<T> IfNotExists<TOther>(Expression<Func<TOther, bool>> @where, string tableName = null) {
            if (!string.IsNullOrWhiteSpace(_sqlWhereExists)) {
                throw new NotSupportedException("only support set IfExists or IfNotExists once");
            }
            if (string.IsNullOrWhiteSpace(tableName)) {
                var type = typeof(TOther);

                tableName = SqlMapperExtensions.GetTableName(type);
            }

            var whereTransfer = _sqlAdapter.WhereTransfer<TOther>();
            whereTransfer.ResolveExpression(@where);


            _sqlWhereExists = $"NOT EXISTS(SELECT * FROM {tableName + whereTransfer.SqlCmd})";
            SqlParams.AddDynamicParams(whereTransfer.Params);

            return this;
        }

        /// <summary>
        /// Runs "SELECT 1 WHERE &lt;guard&gt;" and calls the action only when a row comes back;
        /// with no row Dapper's scalar is null and converts to false. This overload passes no
        /// transaction, so the check runs outside any open transaction.
        /// </summary>
        public void Then(Action action) {
            if (_dbConnection.ExecuteScalar<bool>("SELECT 1 WHERE " + _sqlWhereExists, SqlParams)) {
                action();
            }
        }

        /// <summary>
        /// Async form: awaits the guard check, then the caller's task only when the guard holds.
        /// </summary>
        public async Task ThenAsync(Func<Task> actionAsync) {
            if (await _dbConnection.ExecuteScalarAsync<bool>("SELECT 1 WHERE " + _sqlWhereExists, SqlParams).ConfigureAwait(false)) {
                await actionAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns the delegate's value when the guard holds and default(TResult) otherwise, such
        /// as 0 for int or null for a reference type.
        /// </summary>
        public TResult Then<TResult>(Func<TResult> func) {
            if (_dbConnection.ExecuteScalar<bool>("SELECT 1 WHERE " + _sqlWhereExists, SqlParams)) {
                return func();
            }

            return default(TResult);
        }

        /// <summary>
        /// Async form of the value-returning Then; an unmet guard gives default(TResult).
        /// </summary>
        public async Task<TResult> ThenAsync<TResult>(Func<Task<TResult>> funcAsync) {
            if (await _dbConnection.ExecuteScalarAsync<bool>("SELECT 1 WHERE " + _sqlWhereExists, SqlParams).ConfigureAwait(false)) {
                return await funcAsync().ConfigureAwait(false);
            }

            return default(TResult);
        }

        /// <summary>
        /// The guard query runs in the given transaction, and that transaction plus commandTimeout
        /// are passed to the action so its own commands can join it; commandTimeout is not applied
        /// to the guard query itself.
        /// </summary>
        public void Then(Action<IDbTransaction, int?> action, IDbTransaction transaction = null, int? commandTimeout = null) {
            if (_dbConnection.ExecuteScalar<bool>("SELECT 1 WHERE " + _sqlWhereExists, SqlParams, transaction)) {
                action(transaction, commandTimeout);
            }
        }

        /// <summary>
        /// Async form of the transaction-aware Then; the guard query and the callback share the
        /// given transaction.
        /// </summary>
        public async Task ThenAsync(Func<IDbTransaction, int?, Task> actionAsync, IDbTransaction transaction = null, int? commandTimeout = null) {
            if (await _dbConnection.ExecuteScalarAsync<bool>("SELECT 1 WHERE " + _sqlWhereExists, SqlParams, transaction).ConfigureAwait(false)) {
                await actionAsync(transaction, commandTimeout).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Transaction-aware value form used by Insert; an unmet guard returns default(TResult),
        /// which is how Insert ends up with 0.
        /// </summary>
        public TResult Then<TResult>(Func<IDbTransaction, int?, TResult> func, IDbTransaction transaction = null, int? commandTimeout = null) {
            if (_dbConnection.ExecuteScalar<bool>("SELECT 1 WHERE " + _sqlWhereExists, SqlParams, transaction)) {
                return func(transaction, commandTimeout);
            }

            return default(TResult);
        }

        /// <summary>
        /// Async transaction-aware value form used by InsertAsync, with the same default result
        /// when the guard fails.
        /// </summary>
        public async Task<TResult> ThenAsync<TResult>(Func<IDbTransaction, int?, Task<TResult>> funcAsync, IDbTransaction transaction = null, int? commandTimeout = null) {
            if (await _dbConnection.ExecuteScalarAsync<bool>("SELECT 1 WHERE " + _sqlWhereExists, SqlParams, transaction).ConfigureAwait(false)) {
                return await funcAsync(transaction, commandTimeout).ConfigureAwait(false);
            }

            return default(TResult);
        }

        /// <summary>
        /// Composite format string from the adapter whose {0} receives a complete SELECT; null
        /// until Limit is called with a positive value.
        /// </summary>
        internal string SqlLimitFormat { get; private set; }


        /// <summary>
        /// Wraps a SELECT in the limit format with string.Format; without a limit the text comes
        /// back unchanged.
        /// </summary>
        private string FormatSqlByLimit(string sql) {
            if (!string.IsNullOrWhiteSpace(SqlLimitFormat)) {
                sql = string.Format(SqlLimitFormat, sql);
            }
            return sql;
        }


        /// <summary>
        /// The same param object goes to the order transfer and into the shared bag, so
        /// placeholders inside the ORDER BY text bind when the query runs.
        /// </summary>
        public DbSet<T> OrderBy(string orderByString, object param = null) {

            _orderbyTransfer.OrderBy(orderByString, param);
            SqlParams.AddDynamicParams(param);
            return this;
        }


        /// <summary>
        /// Adds an ascending sort on the selected member through the order transfer.
        /// </summary>
        public DbSet<T> OrderBy<TProperty>(Expression<Func<T, TProperty>> field) {

            _orderbyTransfer.OrderBy(field);
            return this;
        }

        /// <summary>
        /// Adds a descending sort on the selected member through the order transfer.
        /// </summary>
        public DbSet<T> OrderByDescing<TProperty>(Expression<Func<T, TProperty>> field) {

            _orderbyTransfer.OrderByDescing(field);
            return this;
        }

        /// <summary>
        /// Stores the adapter's limit format for limit and offset. A limit of zero or less changes
        /// nothing, so Limit(0) keeps any earlier format, while a second positive call replaces it.
        /// </summary>
        public DbSet<T> Limit(int limit, int offset = 0) {
            if (limit > 0) {
                SqlLimitFormat = _sqlAdapter.SqlFormatByLimit(limit, offset);
            }

            return this;
        }


        /// <summary>
        /// Counts rows matched by SqlWhere; order and limit are not applied, so Limit(10) does not
        /// cap the count.
        /// </summary>
        public int Count(IDbTransaction transaction = null, int? commandTimeout = null) {
            string sqlCmd = $"SELECT COUNT(1) FROM {SqlTableName + SqlWhere}";

            return _dbConnection.ExecuteScalar<int>(sqlCmd, SqlParams, transaction, commandTimeout);
        }

        /// <summary>
        /// Same count read as long, for tables whose count can exceed int.
        /// </summary>
        public long LongCount(IDbTransaction transaction = null, int? commandTimeout = null) {
            string sqlCmd = $"SELECT COUNT(1) FROM {SqlTableName + SqlWhere}";

            return _dbConnection.ExecuteScalar<long>(sqlCmd, SqlParams, transaction, commandTimeout);
        }

        /// <summary>
        /// Async form of Count.
        /// </summary>
        public Task<int> CountAsync(IDbTransaction transaction = null, int? commandTimeout = null) {
            string sqlCmd = $"SELECT COUNT(1) FROM {SqlTableName + SqlWhere}";

            return _dbConnection.ExecuteScalarAsync<int>(sqlCmd, SqlParams, transaction, commandTimeout);
        }

        /// <summary>
        /// Async form of LongCount.
        /// </summary>
        public Task<long> LongCountAsync(IDbTransaction transaction = null, int? commandTimeout = null) {
            string sqlCmd = $"SELECT COUNT(1) FROM {SqlTableName + SqlWhere}";

            return _dbConnection.ExecuteScalarAsync<long>(sqlCmd, SqlParams, transaction, commandTimeout);
        }

        /// <summary>
        /// Selects the transfer's fields with where, order and limit applied and maps each row to
        /// T.
        /// </summary>
        public IEnumerable<T> Query(IDbTransaction transaction = null, int? commandTimeout = null) {
            var type = typeof(T);

            string sqlCmd = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");

            // Dapper's Query<T> cannot create an interface type, so interface types are mapped
            // through GetAllImpl, which receives the same SQL, parameters and type.
            if (!type.IsInterface) {
                return _dbConnection.Query<T>(sqlCmd, SqlParams, transaction, true, commandTimeout);
            }

            return _dbConnection.GetAllImpl<T>(transaction, commandTimeout, sqlCmd, type, SqlParams);


        }

        /// <summary>
        /// Async form of Query with the same split between classes and interface types.
        /// </summary>
        public Task<IEnumerable<T>> QueryAsync(IDbTransaction transaction = null, int? commandTimeout = null) {
            var type = typeof(T);

            string sqlCmd = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");

            if (!type.IsInterface) {
                return _dbConnection.QueryAsync<T>(sqlCmd, SqlParams, transaction, commandTimeout);
            }

            return _dbConnection.GetAllImplAsync<T>(transaction, commandTimeout, sqlCmd, type, SqlParams);


        }


        /// <summary>
        /// Selects the columns that the select transfer derives from TResult and maps the rows to
        /// TResult.
        /// </summary>
        public IEnumerable<TResult> Query<TResult>(IDbTransaction transaction = null, int? commandTimeout = null) {
            // Select<TResult> updates the field list that the next statement reads into the
            // SELECT.
            _selectTransfer.Select<TResult>();
            var type = typeof(TResult);

            string sqlCmd = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");

            if (!type.IsInterface) {
                return _dbConnection.Query<TResult>(sqlCmd, SqlParams, transaction, true, commandTimeout);
            }

            return _dbConnection.GetAllImpl<TResult>(transaction, commandTimeout, sqlCmd, type, SqlParams);


        }

        /// <summary>
        /// Async form of Query&lt;TResult&gt;.
        /// </summary>
        public Task<IEnumerable<TResult>> QueryAsync<TResult>(IDbTransaction transaction = null, int? commandTimeout = null) {
            _selectTransfer.Select<TResult>();
            var type = typeof(TResult);

            string sqlCmd =FormatSqlByLimit( $"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}" );

            if (!type.IsInterface) {
                return _dbConnection.QueryAsync<TResult>(sqlCmd, SqlParams, transaction, commandTimeout);
            }

            return _dbConnection.GetAllImplAsync<TResult>(transaction, commandTimeout, sqlCmd, type, SqlParams);


        }


        /// <summary>
        /// Reads a single member as a column and maps each row's value to TProperty.
        /// </summary>
        public IEnumerable<TProperty> Query<TProperty>(Expression<Func<T, TProperty>> field, IDbTransaction transaction = null, int? commandTimeout = null) {
            _selectTransfer.Select(field);

            string sqlCmd = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");

            return _dbConnection.Query<TProperty>(sqlCmd, SqlParams, transaction, true, commandTimeout);


        }

        /// <summary>
        /// Async form of the single-column Query.
        /// </summary>
        public Task<IEnumerable<TProperty>> QueryAsync<TProperty>(Expression<Func<T, TProperty>> field, IDbTransaction transaction = null, int? commandTimeout = null) {
            _selectTransfer.Select(field);

            string sqlCmd = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");
            return _dbConnection.QueryAsync<TProperty>(sqlCmd, SqlParams, transaction, commandTimeout);


        }


        /// <summary>
        /// Returns the first row; Dapper's QueryFirst throws when no row matches. Order and limit
        /// are part of the statement, so OrderBy decides which row comes first.
        /// </summary>
        public T First(IDbTransaction transaction = null, int? commandTimeout = null) {
            var type = typeof(T);

            string sqlCmd = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");

            if (!type.IsInterface) {
                return _dbConnection.QueryFirst<T>(sqlCmd, SqlParams, transaction, commandTimeout);
            }

            // For an interface type, the row is read untyped; Dapper's untyped rows implement
            // IDictionary<string, object>, and ConvertInterfaceToEntity builds the T from it.
            var returnVal = _dbConnection.QueryFirst(sqlCmd, SqlParams, transaction, commandTimeout) as IDictionary<string, object>;

            if (returnVal == null) {
                return default(T);
            }

            return type.ConvertInterfaceToEntity<T>(returnVal);
        }

        /// <summary>
        /// Async form of First with the same interface handling.
        /// </summary>
        public async Task<T> FirstAsync(IDbTransaction transaction = null, int? commandTimeout = null) {
            var type = typeof(T);

            string sqlCmd = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");

            if (!type.IsInterface) {
                return await _dbConnection.QueryFirstAsync<T>(sqlCmd, SqlParams, transaction, commandTimeout).ConfigureAwait(false);
            }

            var returnVal = await _dbConnection.QueryFirstAsync(sqlCmd, SqlParams, transaction, commandTimeout).ConfigureAwait(false) as IDictionary<string, object>;

            if (returnVal == null) {
                return default(T);
            }

            return type.ConvertInterfaceToEntity<T>(returnVal);
        }

        /// <summary>
        /// Like First, but no matching row gives default(T) instead of an exception; the untyped
        /// path reaches the null check in that case.
        /// </summary>
        public T FirstOrDefault(IDbTransaction transaction = null, int? commandTimeout = null) {
            var type = typeof(T);
            string sqlCmd = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");

            if (!type.IsInterface) {
                return _dbConnection.QueryFirstOrDefault<T>(sqlCmd, SqlParams, transaction, commandTimeout);
            }

            var returnVal = _dbConnection.QueryFirstOrDefault(sqlCmd, SqlParams, transaction, commandTimeout) as IDictionary<string, object>;

            if (returnVal == null) {
                return default(T);
            }

            return type.ConvertInterfaceToEntity<T>(returnVal);
        }

        /// <summary>
        /// Async form of FirstOrDefault.
        /// </summary>
        public async Task<T> FirstOrDefaultAsync(IDbTransaction transaction = null, int? commandTimeout = null) {
            var type = typeof(T);

            string sqlCmd= FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");

            if (!type.IsInterface) {
                return await _dbConnection.QueryFirstOrDefaultAsync<T>(sqlCmd, SqlParams, transaction, commandTimeout).ConfigureAwait(false);
            }

            var returnVal = await _dbConnection.QueryFirstOrDefaultAsync(sqlCmd, SqlParams, transaction, commandTimeout).ConfigureAwait(false) as IDictionary<string, object>;

            if (returnVal == null) {
                return default(T);
            }

            return type.ConvertInterfaceToEntity<T>(returnVal);
        }

        /// <summary>
        /// Requires exactly one row: Dapper's QuerySingle throws on zero or on several. Limit runs
        /// inside the statement, so with Limit(1) a second matching row is never seen.
        /// </summary>
        public T Single(IDbTransaction transaction = null, int? commandTimeout = null) {
            var type = typeof(T);
            string sqlCmd = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");

            if (!type.IsInterface) {
                return _dbConnection.QuerySingle<T>(sqlCmd, SqlParams, transaction, commandTimeout);
            }

            var returnVal = _dbConnection.QuerySingle(sqlCmd, SqlParams, transaction, commandTimeout) as IDictionary<string, object>;

            if (returnVal == null) {
                return default(T);
            }

            return type.ConvertInterfaceToEntity<T>(returnVal);
        }

        /// <summary>
        /// Async form of Single.
        /// </summary>
        public async Task<T> SingleAsync(IDbTransaction transaction = null, int? commandTimeout = null) {
            var type = typeof(T);
            string sqlCmd = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");

            if (!type.IsInterface) {
                return await _dbConnection.QuerySingleAsync<T>(sqlCmd, SqlParams, transaction, commandTimeout).ConfigureAwait(false);
            }

            var returnVal = await _dbConnection.QuerySingleAsync(sqlCmd, SqlParams, transaction, commandTimeout).ConfigureAwait(false) as IDictionary<string, object>;

            if (returnVal == null) {
                return default(T);
            }

            return type.ConvertInterfaceToEntity<T>(returnVal);
        }

        /// <summary>
        /// Zero rows gives default(T), while several rows still make Dapper throw.
        /// </summary>
        public T SingleOrDefault(IDbTransaction transaction = null, int? commandTimeout = null) {
            var type = typeof(T);
            string sqlCmd = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");

            if (!type.IsInterface) {
                return _dbConnection.QuerySingleOrDefault<T>(sqlCmd, SqlParams, transaction, commandTimeout);
            }

            var returnVal = _dbConnection.QuerySingleOrDefault(sqlCmd, SqlParams, transaction, commandTimeout) as IDictionary<string, object>;

            if (returnVal == null) {
                return default(T);
            }

            return type.ConvertInterfaceToEntity<T>(returnVal);
        }

        /// <summary>
        /// Async form of SingleOrDefault.
        /// </summary>
        public async Task<T> SingleOrDefaultAsync(IDbTransaction transaction = null, int? commandTimeout = null) {
            var type = typeof(T);
            string sqlCmd = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");

            if (!type.IsInterface) {
                return await _dbConnection.QuerySingleOrDefaultAsync<T>(sqlCmd, SqlParams, transaction, commandTimeout).ConfigureAwait(false);
            }

            var returnVal = await _dbConnection.QuerySingleOrDefaultAsync(sqlCmd, SqlParams, transaction, commandTimeout).ConfigureAwait(false) as IDictionary<string, object>;

            if (returnVal == null) {
                return default(T);
            }

            return type.ConvertInterfaceToEntity<T>(returnVal);
        }


        /// <summary>
        /// Sums the selected column over the matched rows. An empty match makes SQL SUM return
        /// NULL, which Dapper turns into default(TProperty), such as 0 for int.
        /// </summary>
        public TProperty Sum<TProperty>(Expression<Func<T, TProperty>> field, IDbTransaction transaction = null, int? commandTimeout = null) {

            _selectTransfer.Select(field);

            string sqlCmd;
            // Without a limit the aggregate covers every matched row, and ORDER BY is left out
            // because it cannot change a sum.
            if (string.IsNullOrWhiteSpace(SqlLimitFormat)) {
                sqlCmd = $"SELECT SUM({_selectTransfer.Fields}) FROM {SqlTableName + SqlWhere}";
            }
            else {
                // With a limit the sum covers only the limited window, read through a derived
                // table aliased _tb; ORDER BY chooses the window, so OrderByDescing on Score then
                // Limit(5) sums the five highest scores.
                var sql = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");
                sqlCmd = $"SELECT SUM({_selectTransfer.Fields}) FROM ({sql}) _tb";
            }

            return _dbConnection.ExecuteScalar<TProperty>(sqlCmd, SqlParams, transaction, commandTimeout);
        }

        /// <summary>
        /// Same as Sum, but the scalar is converted to TResult, so a caller can choose a wider type
        /// such as long for an int column.
        /// </summary>
        public TResult Sum<TProperty, TResult>(Expression<Func<T, TProperty>> field, IDbTransaction transaction = null, int? commandTimeout = null) {

            _selectTransfer.Select(field);

            string sqlCmd;
            if (string.IsNullOrWhiteSpace(SqlLimitFormat)) {
                sqlCmd = $"SELECT SUM({_selectTransfer.Fields}) FROM {SqlTableName + SqlWhere}";
            }
            else {
                var sql = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");
                sqlCmd = $"SELECT SUM({_selectTransfer.Fields}) FROM ({sql}) _tb";
            }
            return _dbConnection.ExecuteScalar<TResult>(sqlCmd, SqlParams, transaction, commandTimeout);
        }

        /// <summary>
        /// Async form of Sum.
        /// </summary>
        public Task<TProperty> SumAsync<TProperty>(Expression<Func<T, TProperty>> field, IDbTransaction transaction = null, int? commandTimeout = null) {

            _selectTransfer.Select(field);
            string sqlCmd;
            if (string.IsNullOrWhiteSpace(SqlLimitFormat)) {
                sqlCmd = $"SELECT SUM({_selectTransfer.Fields}) FROM {SqlTableName + SqlWhere}";
            }
            else {
                var sql = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");
                sqlCmd = $"SELECT SUM({_selectTransfer.Fields}) FROM ({sql}) _tb";
            }
            return _dbConnection.ExecuteScalarAsync<TProperty>(sqlCmd, SqlParams, transaction, commandTimeout);
        }

        /// <summary>
        /// Async form of Sum with a separate result type.
        /// </summary>
        public Task<TResult> SumAsync<TProperty, TResult>(Expression<Func<T, TProperty>> field, IDbTransaction transaction = null, int? commandTimeout = null) {

            _selectTransfer.Select(field);
            string sqlCmd;
            if (string.IsNullOrWhiteSpace(SqlLimitFormat)) {
                sqlCmd = $"SELECT SUM({_selectTransfer.Fields}) FROM {SqlTableName + SqlWhere}";
            }
            else {
                var sql = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");
                sqlCmd = $"SELECT SUM({_selectTransfer.Fields}) FROM ({sql}) _tb";
            }
            return _dbConnection.ExecuteScalarAsync<TResult>(sqlCmd, SqlParams, transaction, commandTimeout);
        }


        /// <summary>
        /// Averages the selected column, over all matched rows or, with a limit, over the limited
        /// window in _tb; an empty match yields default(TProperty).
        /// </summary>
        public TProperty Avg<TProperty>(Expression<Func<T, TProperty>> field, IDbTransaction transaction = null, int? commandTimeout = null) {

            _selectTransfer.Select(field);
            string sqlCmd;
            if (string.IsNullOrWhiteSpace(SqlLimitFormat)) {
                sqlCmd = $"SELECT AVG({_selectTransfer.Fields}) FROM {SqlTableName + SqlWhere}";
            }
            else {
                var sql = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");
                sqlCmd = $"SELECT AVG({_selectTransfer.Fields}) FROM ({sql}) _tb";
            }
            return _dbConnection.ExecuteScalar<TProperty>(sqlCmd, SqlParams, transaction, commandTimeout);
        }

        /// <summary>
        /// Average converted to TResult, so the caller chooses the CLR type the database's result
        /// is read into.
        /// </summary>
        public TResult Avg<TProperty, TResult>(Expression<Func<T, TProperty>> field, IDbTransaction transaction = null, int? commandTimeout = null) {

            _selectTransfer.Select(field);

            string sqlCmd;
            if (string.IsNullOrWhiteSpace(SqlLimitFormat)) {
                sqlCmd = $"SELECT AVG({_selectTransfer.Fields}) FROM {SqlTableName + SqlWhere}";
            }
            else {
                var sql = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");
                sqlCmd = $"SELECT AVG({_selectTransfer.Fields}) FROM ({sql}) _tb";
            }

            return _dbConnection.ExecuteScalar<TResult>(sqlCmd, SqlParams, transaction, commandTimeout);
        }

        /// <summary>
        /// Async form of Avg.
        /// </summary>
        public Task<TProperty> AvgAsync<TProperty>(Expression<Func<T, TProperty>> field, IDbTransaction transaction = null, int? commandTimeout = null) {

            _selectTransfer.Select(field);
            string sqlCmd;
            if (string.IsNullOrWhiteSpace(SqlLimitFormat)) {
                sqlCmd = $"SELECT AVG({_selectTransfer.Fields}) FROM {SqlTableName + SqlWhere}";
            }
            else {
                var sql = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");
                sqlCmd = $"SELECT AVG({_selectTransfer.Fields}) FROM ({sql}) _tb";
            }
            return _dbConnection.ExecuteScalarAsync<TProperty>(sqlCmd, SqlParams, transaction, commandTimeout);
        }

        /// <summary>
        /// Async form of Avg with a separate result type.
        /// </summary>
        public Task<TResult> AvgAsync<TProperty, TResult>(Expression<Func<T, TProperty>> field, IDbTransaction transaction = null, int? commandTimeout = null) {
            _selectTransfer.Select(field);
            string sqlCmd;
            if (string.IsNullOrWhiteSpace(SqlLimitFormat)) {
                sqlCmd = $"SELECT AVG({_selectTransfer.Fields}) FROM {SqlTableName + SqlWhere}";
            }
            else {
                var sql = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");
                sqlCmd = $"SELECT AVG({_selectTransfer.Fields}) FROM ({sql}) _tb";
            }
            return _dbConnection.ExecuteScalarAsync<TResult>(sqlCmd, SqlParams, transaction, commandTimeout);
        }


        /// <summary>
        /// Smallest value of the selected column, with the same limit and empty-match rules as Sum.
        /// </summary>
        public TProperty Min<TProperty>(Expression<Func<T, TProperty>> field, IDbTransaction transaction = null, int? commandTimeout = null) {

            _selectTransfer.Select(field);
            string sqlCmd;
            if (string.IsNullOrWhiteSpace(SqlLimitFormat)) {
                sqlCmd = $"SELECT MIN({_selectTransfer.Fields}) FROM {SqlTableName + SqlWhere}";
            }
            else {
                var sql = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");
                sqlCmd = $"SELECT MIN({_selectTransfer.Fields}) FROM ({sql}) _tb";
            }
            return _dbConnection.ExecuteScalar<TProperty>(sqlCmd, SqlParams, transaction, commandTimeout);
        }

        /// <summary>
        /// Async form of Min.
        /// </summary>
        public Task<TProperty> MinAsync<TProperty>(Expression<Func<T, TProperty>> field, IDbTransaction transaction = null, int? commandTimeout = null) {
            _selectTransfer.Select(field);
            string sqlCmd;
            if (string.IsNullOrWhiteSpace(SqlLimitFormat)) {
                sqlCmd = $"SELECT MIN({_selectTransfer.Fields}) FROM {SqlTableName + SqlWhere}";
            }
            else {
                var sql = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");
                sqlCmd = $"SELECT MIN({_selectTransfer.Fields}) FROM ({sql}) _tb";
            }
            return _dbConnection.ExecuteScalarAsync<TProperty>(sqlCmd, SqlParams, transaction, commandTimeout);
        }


        /// <summary>
        /// Largest value of the selected column, with the same limit and empty-match rules as Sum.
        /// </summary>
        public TProperty Max<TProperty>(Expression<Func<T, TProperty>> field, IDbTransaction transaction = null, int? commandTimeout = null) {

            _selectTransfer.Select(field);
            string sqlCmd;
            if (string.IsNullOrWhiteSpace(SqlLimitFormat)) {
                sqlCmd = $"SELECT MAX({_selectTransfer.Fields}) FROM {SqlTableName + SqlWhere}";
            }
            else {
                var sql = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");
                sqlCmd = $"SELECT MAX({_selectTransfer.Fields}) FROM ({sql}) _tb";
            }

            return _dbConnection.ExecuteScalar<TProperty>(sqlCmd, SqlParams, transaction, commandTimeout);
        }


        /// <summary>
        /// Async form of Max.
        /// </summary>
        public Task<TProperty> MaxAsync<TProperty>(Expression<Func<T, TProperty>> field, IDbTransaction transaction = null, int? commandTimeout = null) {

            _selectTransfer.Select(field);
            string sqlCmd;
            if (string.IsNullOrWhiteSpace(SqlLimitFormat)) {
                sqlCmd = $"SELECT MAX({_selectTransfer.Fields}) FROM {SqlTableName + SqlWhere}";
            }
            else {
                var sql = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");
                sqlCmd = $"SELECT MAX({_selectTransfer.Fields}) FROM ({sql}) _tb";
            }
            return _dbConnection.ExecuteScalarAsync<TProperty>(sqlCmd, SqlParams, transaction, commandTimeout);
        }


        /// <summary>
        /// Returns the distinct values of the selected column.
        /// </summary>
        public IEnumerable<TProperty> Distinct<TProperty>(Expression<Func<T, TProperty>> field, IDbTransaction transaction = null, int? commandTimeout = null) {

            _selectTransfer.Select(field);

            string sqlCmd;
            // Without a limit, ORDER BY applies to the distinct values themselves.
            if (string.IsNullOrWhiteSpace(SqlLimitFormat)) {
                sqlCmd = $"SELECT DISTINCT({_selectTransfer.Fields}) FROM {SqlTableName + SqlWhere + SqlOrderBy}";
            }
            else {
                var sql = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");
                // With a limit, DISTINCT runs over the limited window; the outer query has no
                // ORDER BY, so the order of the returned values is left to the database.
                sqlCmd = $"SELECT DISTINCT({_selectTransfer.Fields}) FROM ({sql}) _tb";
            }

            return _dbConnection.Query<TProperty>(sqlCmd, SqlParams, transaction, true, commandTimeout);
        }


        /// <summary>
        /// Async form of Distinct.
        /// </summary>
        public Task<IEnumerable<TProperty>> DistinctAsync<TProperty>(Expression<Func<T, TProperty>> field, IDbTransaction transaction = null, int? commandTimeout = null) {
            _selectTransfer.Select(field);
            string sqlCmd;
            if (string.IsNullOrWhiteSpace(SqlLimitFormat)) {
                sqlCmd = $"SELECT DISTINCT({_selectTransfer.Fields}) FROM {SqlTableName + SqlWhere + SqlOrderBy}";
            }
            else {
                var sql = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");
                sqlCmd = $"SELECT DISTINCT({_selectTransfer.Fields}) FROM ({sql}) _tb";
            }
            
            return _dbConnection.QueryAsync<TProperty>(sqlCmd, SqlParams, transaction, commandTimeout);
        }


        /// <summary>
        /// True when the filtered, ordered and limited SELECT returns any row; with none, "SELECT 1
        /// WHERE EXISTS(...)" returns no row, and Dapper converts that null scalar to false.
        /// </summary>
        public bool Exists(IDbTransaction transaction = null, int? commandTimeout = null) {

            var sql = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");
            // Wrapping in EXISTS lets the database stop at the first match instead of returning
            // the rows.
            var sqlCmd = $"SELECT 1 WHERE EXISTS ({sql})";

            return _dbConnection.ExecuteScalar<bool>(sqlCmd, SqlParams, transaction, commandTimeout);
        }

        /// <summary>
        /// Async form of Exists.
        /// </summary>
        public Task<bool> ExistsAsync(IDbTransaction transaction = null, int? commandTimeout = null) {

            var sql = FormatSqlByLimit($"SELECT {_selectTransfer.Fields} FROM {SqlTableName + SqlWhere + SqlOrderBy}");
            var sqlCmd = $"SELECT 1 WHERE EXISTS ({sql})";

            return _dbConnection.ExecuteScalarAsync<bool>(sqlCmd, SqlParams, transaction, commandTimeout);
        }

        /// <summary>
        /// Plain negation of Exists, so it runs the same query and the same limit rules.
        /// </summary>
        public bool NotExists(IDbTransaction transaction = null, int? commandTimeout = null) {
            return !Exists(transaction, commandTimeout);
        }

        /// <summary>
        /// Async negation of ExistsAsync.
        /// </summary>
        public async Task<bool> NotExistsAsync(IDbTransaction transaction = null, int? commandTimeout = null) {
            return !(await ExistsAsync(transaction, commandTimeout).ConfigureAwait(false));
        }
    }
}

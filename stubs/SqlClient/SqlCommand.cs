// 替身 (stand-in): System.Data.SqlClient.SqlCommand。CommandText 是 T-SQL, 由 TSqlEngine 译成 SQLite 执行;
// 结果集先全部读出, 以 DataTableReader 交给调用方。参数集合借用 SqliteCommand 的。
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlCommand : DbCommand
    {
        private readonly SqliteCommand parameterHolder = new SqliteCommand();
        private SqlConnection connection;

        public override string CommandText { get; set; }

        /// <summary>
        /// The timeout is stored but never used here, whereas the library's SqlCommand stops a
        /// command that runs past it.
        /// </summary>
        public override int CommandTimeout { get; set; } = 30;

        public override CommandType CommandType { get; set; } = CommandType.Text;

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set { connection = (SqlConnection)value; }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return parameterHolder.Parameters; }
        }

        protected override DbTransaction DbTransaction { get; set; }

        public override void Cancel()
        {
        }

        public override void Prepare()
        {
        }

        /// <summary>
        /// Returns a SqliteParameter, while the library returns a SqlParameter.
        /// </summary>
        protected override DbParameter CreateDbParameter()
        {
            return new SqliteParameter();
        }

        public override int ExecuteNonQuery()
        {
            return Run().Affected;
        }

        public override object ExecuteScalar()
        {
            TSqlEngine.BatchResult result = Run();
            if (result.Tables.Count == 0 || result.Tables[0].Rows.Count == 0) return null;
            return result.Tables[0].Rows[0][0];
        }

        /// <summary>
        /// Behavior flags such as CloseConnection are ignored here, unlike the library, which
        /// honours them.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            TSqlEngine.BatchResult result = Run();
            if (result.Tables.Count == 0) result.Tables.Add(new DataTable());
            return new DataTableReader(result.Tables.ToArray());
        }

        private TSqlEngine.BatchResult Run()
        {
            if (connection == null)
                throw new InvalidOperationException("ExecuteNonQuery: Connection property has not been initialized.");
            if (connection.State != ConnectionState.Open)
                throw new InvalidOperationException("ExecuteNonQuery requires an open and available Connection. The connection's current state is closed.");

            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (SqliteParameter parameter in parameterHolder.Parameters)
            {
                values[parameter.ParameterName.TrimStart('@')] = TSqlEngine.ToSqliteValue(parameter.Value, parameter.DbType);
            }
            return TSqlEngine.Execute(connection.Inner, CommandText, values);
        }
    }
}

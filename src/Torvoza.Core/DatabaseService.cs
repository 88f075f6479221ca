/*
 * Central access to the SQL Server database. NewDatabase builds a SqlDatabase from a connection
 * string held in an environment variable, and the other methods use it. DataTableToSqlTmpTable
 * copies an in-memory DataTable into a new ## temporary table on a connection the caller supplies,
 * so later commands can join against it. ExecuteDataSetWithKey fills a DataSet with primary-key
 * schema and borrows a connection only when the command has none.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;

namespace Torvoza.Core
{
    /// <summary>
    /// 数据库服务: EOMS 数据库、临时表
    /// </summary>
    public static class DatabaseService
    {
        /// <summary>EOMS 数据库连接串所在的环境变量</summary>
        public const string ConnectionVariable = "EOMS_CONNECTION";

        /// <summary>
        /// 新建 EOMS 数据库对象 (连接串取自环境变量 EOMS_CONNECTION)
        /// </summary>
        public static Database NewDatabase()
        {
            string connectionString = Environment.GetEnvironmentVariable(ConnectionVariable);
            // A missing or blank variable fails here, before any connection is attempted, so every
            // caller gets the same error.
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new InvalidOperationException("未设置 EOMS 数据库连接串 (环境变量 " + ConnectionVariable + ")");
            return new SqlDatabase(connectionString);
        }

        /// <summary>
        /// 新的临时表名, 可直接使用, 也可放在 [] 里或 IX_ 之后; 别的连接也能读到这张表
        /// (SQL Server 的全局临时表 ##, 建它的连接关闭时删除)
        /// </summary>
        public static string NewTempTableName()
        {
            // N format gives 32 hex digits with no dashes or braces, so each call yields a new
            // name that needs no quoting beyond [].
            return "##" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// 按 DataTable 的列建临时表, 并用 SqlBulkCopy 写入它的行
        /// </summary>
        /// <returns>临时表名</returns>
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DataTable dt)
        {
            string sTableName = NewTempTableName();
            StringBuilder strSql = new StringBuilder();
            // Each column name is wrapped in [] and typed by SqlType. For example, columns ID
            // (int) and Name (string) give CREATE TABLE [##name] ([ID] INT, [Name] NVARCHAR(MAX)).
            strSql.Append("CREATE TABLE [" + sTableName + "] (");
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                if (i > 0) strSql.Append(", ");
                strSql.Append("[" + dt.Columns[i].ColumnName + "] " + SqlType(dt.Columns[i].DataType));
            }
            strSql.Append(")");

            // The connection is opened here if needed and never closed. The caller owns conn, and
            // the table made on it lives only while conn stays open.
            if (conn.State != ConnectionState.Open) conn.Open();
            using (DbCommand cmd = db.GetSqlStringCommand(strSql.ToString()))
            {
                cmd.Connection = conn;
                // Runs through Tool so that a failing CREATE is logged with its SQL.
                Tool.ExecuteNonQueryForLog(cmd);
            }
            // The cast requires conn to be a SqlConnection. The bulk copy writes over the same
            // open connection that created the table.
            using (SqlBulkCopy bulkCopy = new SqlBulkCopy((SqlConnection)conn))
            {
                bulkCopy.DestinationTableName = "[" + sTableName + "]";
                bulkCopy.WriteToServer(dt);
            }
            return sTableName;
        }

        /// <summary>
        /// 带主键信息填充 DataSet; 命令没有连接时用一条自己的连接
        /// </summary>
        public static DataSet ExecuteDataSetWithKey(DbCommand cmd)
        {
            Database db = NewDatabase();
            DbConnection ownConnection = null;
            // Only a command without a connection gets one of its own. A connection the caller set
            // is used and left as it was.
            if (cmd.Connection == null)
            {
                ownConnection = db.CreateConnection();
                cmd.Connection = ownConnection;
            }
            try
            {
                DbDataAdapter adapter = db.DbProviderFactory.CreateDataAdapter();
                adapter.SelectCommand = cmd;
                // AddWithKey also loads primary keys and other schema into each DataTable, which a
                // plain Fill leaves out.
                adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                DataSet ds = new DataSet();
                // Fill opens a closed connection itself and closes it again when done.
                adapter.Fill(ds);
                return ds;
            }
            finally
            {
                if (ownConnection != null)
                {
                    // The command is detached before disposal so it does not keep pointing at a
                    // disposed connection.
                    cmd.Connection = null;
                    ownConnection.Dispose();
                }
            }
        }

        /// <summary>
        /// Maps .NET column types to SQL types. Byte and short widen to INT, float shares FLOAT
        /// with double, and every other type, such as string or Guid, becomes NVARCHAR(MAX).
        /// </summary>
        private static string SqlType(Type type)
        {
            if (type == typeof(int) || type == typeof(short) || type == typeof(byte)) return "INT";
            if (type == typeof(long)) return "BIGINT";
            if (type == typeof(decimal)) return "DECIMAL(18, 4)";
            if (type == typeof(double) || type == typeof(float)) return "FLOAT";
            if (type == typeof(DateTime)) return "DATETIME";
            if (type == typeof(bool)) return "BIT";
            return "NVARCHAR(MAX)";
        }
    }
}

// 替身 (stand-in): System.Data.SqlClient.SqlConnection。
// SQL Server 在这里不可得: 连接字符串的 Data Source 指向一个 SQLite 数据库文件, T-SQL 由 TSqlEngine 在 SQLite 上执行。
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : DbConnection
    {
        private string connectionString = string.Empty;

        public SqlConnection()
        {
        }

        public SqlConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>真正打开的 SQLite 连接</summary>
        internal SqliteConnection Inner { get; private set; }

        public override string ConnectionString
        {
            get { return connectionString; }
            set { connectionString = value ?? string.Empty; }
        }

        public override string Database
        {
            // Always empty here, while the library gives the current database name.
            get { return string.Empty; }
        }

        public override string DataSource
        {
            get
            {
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
                return builder.TryGetValue("Data Source", out object file) ? Convert.ToString(file) : string.Empty;
            }
        }

        public override string ServerVersion
        {
            get { return "SQLite " + (Inner == null ? string.Empty : Inner.ServerVersion); }
        }

        public override ConnectionState State
        {
            get { return Inner == null ? ConnectionState.Closed : Inner.State; }
        }

        public override void Open()
        {
            if (State == ConnectionState.Open) return;
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder { DataSource = DataSource, DefaultTimeout = 60 };
            Inner = new SqliteConnection(builder.ToString());
            Inner.Open();
            TSqlEngine.Prepare(Inner);
        }

        public override void Close()
        {
            if (Inner != null)
            {
                TSqlEngine.DropGlobalTemps(Inner);
                Inner.Dispose();
            }
            Inner = null;
        }

        /// <summary>
        /// ChangeDatabase and BeginDbTransaction both throw NotSupportedException here, while the
        /// library supports both.
        /// </summary>
        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException("ChangeDatabase");
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw new NotSupportedException("BeginTransaction");
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCommand { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }
    }
}

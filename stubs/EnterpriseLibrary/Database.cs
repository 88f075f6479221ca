// 替身 (stand-in): Microsoft.Practices.EnterpriseLibrary.Data.Database.
// Enterprise Library 不在 NuGet 上提供; 这里只写 DAL 调用到的成员。
using System;
using System.Data;
using System.Data.Common;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public abstract class Database
    {
        private readonly string connectionString;

        protected Database(string connectionString, DbProviderFactory dbProviderFactory)
        {
            this.connectionString = connectionString;
            DbProviderFactory = dbProviderFactory;
        }

        public DbProviderFactory DbProviderFactory { get; private set; }

        public DbConnection CreateConnection()
        {
            DbConnection connection = DbProviderFactory.CreateConnection();
            connection.ConnectionString = connectionString;
            return connection;
        }

        public DbCommand GetSqlStringCommand(string query)
        {
            DbCommand command = DbProviderFactory.CreateCommand();
            command.CommandType = CommandType.Text;
            command.CommandText = query;
            return command;
        }

        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name.StartsWith("@") ? name : "@" + name;
            parameter.DbType = dbType;
            parameter.Direction = ParameterDirection.Input;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        public DataSet ExecuteDataSet(DbCommand command)
        {
            return Run(command, () =>
            {
                DbDataAdapter adapter = DbProviderFactory.CreateDataAdapter();
                adapter.SelectCommand = command;
                DataSet ds = new DataSet();
                adapter.Fill(ds);
                return ds;
            });
        }

        public int ExecuteNonQuery(DbCommand command)
        {
            return Run(command, command.ExecuteNonQuery);
        }

        public object ExecuteScalar(DbCommand command)
        {
            return Run(command, command.ExecuteScalar);
        }

        /// <summary>用命令自己的连接 (关闭时打开), 没有连接时用一条自己的连接</summary>
        private T Run<T>(DbCommand command, Func<T> action)
        {
            // A command that already has a connection runs on it here. The Enterprise Library
            // Database instead assigns its own open connection to the command before running it.
            if (command.Connection != null)
            {
                if (command.Connection.State != ConnectionState.Open) command.Connection.Open();
                return action();
            }
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                command.Connection = connection;
                try { return action(); }
                finally { command.Connection = null; }
            }
        }
    }
}

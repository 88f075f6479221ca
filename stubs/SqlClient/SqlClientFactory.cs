// 替身 (stand-in): System.Data.SqlClient.SqlClientFactory 与 SqlDataAdapter, 供 Enterprise Library 的 Database 替身与 DataSet 填充使用。
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlClientFactory : DbProviderFactory
    {
        public static readonly SqlClientFactory Instance = new SqlClientFactory();

        private SqlClientFactory()
        {
        }

        public override DbConnection CreateConnection()
        {
            return new SqlConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new SqlCommand();
        }

        public override DbParameter CreateParameter()
        {
            // Returns a SqliteParameter here, while the library's factory returns a SqlParameter.
            return new SqliteParameter();
        }

        public override DbDataAdapter CreateDataAdapter()
        {
            return new SqlDataAdapter();
        }
    }

    public sealed class SqlDataAdapter : DbDataAdapter
    {
    }
}

// 替身 (stand-in): Microsoft.Practices.EnterpriseLibrary.Data.Sql.SqlDatabase, 用 System.Data.SqlClient 替身的工厂。
using System.Data.SqlClient;

namespace Microsoft.Practices.EnterpriseLibrary.Data.Sql
{
    public class SqlDatabase : Database
    {
        public SqlDatabase(string connectionString) : base(connectionString, SqlClientFactory.Instance)
        {
        }
    }
}

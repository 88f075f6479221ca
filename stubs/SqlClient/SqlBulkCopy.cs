// 替身 (stand-in): System.Data.SqlClient.SqlBulkCopy。按列序号 (与 SQL Server 相同) 把 DataTable 的行写入目标表。
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlBulkCopy : IDisposable
    {
        private readonly SqlConnection connection;

        public SqlBulkCopy(SqlConnection connection)
        {
            // A null connection is stored without a check and fails only later in WriteToServer,
            // whereas SqlBulkCopy throws ArgumentNullException here.
            this.connection = connection;
        }

        public string DestinationTableName { get; set; }

        public void WriteToServer(DataTable table)
        {
            SqliteConnection sqlite = connection.Inner;
            string name = DestinationTableName.Trim().TrimStart('[').TrimEnd(']');
            List<string> columns = new List<string>();
            using (SqliteCommand cmd = sqlite.CreateCommand())
            {
                cmd.CommandText = "SELECT name FROM pragma_table_info($table)";
                cmd.Parameters.AddWithValue("$table", name);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read()) columns.Add(reader.GetString(0));
                }
            }
            if (columns.Count == 0)
                throw new InvalidOperationException("Cannot access destination table '" + DestinationTableName + "'.");
            if (table.Columns.Count > columns.Count)
                throw new InvalidOperationException("The given ColumnMapping does not match up with any column in the source or destination.");

            List<string> names = new List<string>();
            List<string> marks = new List<string>();
            for (int i = 0; i < table.Columns.Count; i++)
            {
                names.Add("\"" + columns[i] + "\"");
                marks.Add("$p" + i);
            }
            using (SqliteTransaction transaction = sqlite.BeginTransaction())
            using (SqliteCommand insert = sqlite.CreateCommand())
            {
                insert.Transaction = transaction;
                insert.CommandText = "INSERT INTO \"" + name + "\" (" + string.Join(",", names) + ") VALUES (" + string.Join(",", marks) + ")";
                foreach (DataRow row in table.Rows)
                {
                    insert.Parameters.Clear();
                    for (int i = 0; i < table.Columns.Count; i++)
                        insert.Parameters.AddWithValue("$p" + i, TSqlEngine.ToSqliteValue(row[i], null));
                    insert.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }

        public void Dispose()
        {
        }
    }
}

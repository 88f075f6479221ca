/*
 * Runs SQL text against the database from DatabaseService.NewDatabase, with a new Database object
 * for each call. GetScalar returns the first column of the first row, and GetTableData reads a
 * whole table or a filtered part of it. On any failure the SQL text is written to Log and the same
 * exception is rethrown, so callers still see the error.
 */
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 通用查询
    /// </summary>
    public static class Commons
    {
        /// <summary>
        /// 取 SQL 的第一行第一列
        /// </summary>
        public static object GetScalar(string sql, DbParameter[] parameters)
        {
            Database db = DatabaseService.NewDatabase();
            try
            {
                using (DbCommand cmd = db.GetSqlStringCommand(sql))
                {
                    // A null array is allowed and means the SQL takes no parameters.
                    if (parameters != null) cmd.Parameters.AddRange(parameters);
                    return db.ExecuteScalar(cmd);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("Commons.GetScalar", ex, sql);
                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// 取一张表的数据
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="where">条件, 为空时取全部</param>
        public static DataSet GetTableData(string tableName, string where)
        {
            Database db = DatabaseService.NewDatabase();
            // The where text is appended as it is after WHERE. For example, tableName Orders with
            // where "ID>5" gives SELECT * FROM [Orders] WHERE ID>5, and a blank where reads the
            // whole table.
            string sql = "SELECT * FROM [" + tableName + "]" + (string.IsNullOrWhiteSpace(where) ? string.Empty : " WHERE " + where);
            try
            {
                using (DbCommand cmd = db.GetSqlStringCommand(sql))
                {
                    DataSet ds = db.ExecuteDataSet(cmd);
                    // The first result table is renamed from the adapter's default name to
                    // tableName, so callers can find it by that name.
                    ds.Tables[0].TableName = tableName;
                    return ds;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("Commons.GetTableData", ex, sql);
                throw;
            }
        }
    }
}

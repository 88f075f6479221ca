/*
 * Wraps command execution so that any failure is logged with the command's SQL under a title for
 * each method, then rethrown. All three public methods go through Run, which first opens the
 * command's connection if it has one that is closed.
 */
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;

namespace Torvoza.Core
{
    /// <summary>
    /// 执行命令, 失败时把 SQL 记入日志后再抛出
    /// </summary>
    public static class Tool
    {
        public static int ExecuteNonQueryForLog(DbCommand cmd)
        {
            return Run(cmd, "Tool.ExecuteNonQueryForLog", cmd.ExecuteNonQuery);
        }

        public static object ExecuteScalarForLog(DbCommand cmd)
        {
            return Run(cmd, "Tool.ExecuteScalarForLog", cmd.ExecuteScalar);
        }

        /// <param name="tableNames">结果表依次使用的表名, 为 null 时不改名</param>
        public static DataSet ExecuteQueryForLog(Database db, DbCommand cmd, string[] tableNames)
        {
            return Run(cmd, "Tool.ExecuteQueryForLog", () =>
            {
                DataSet ds = db.ExecuteDataSet(cmd);
                // Names are applied in order only while both lists last. For example, two names
                // for three result tables rename the first two tables, and extra names are
                // ignored.
                for (int i = 0; tableNames != null && i < tableNames.Length && i < ds.Tables.Count; i++)
                    ds.Tables[i].TableName = tableNames[i];
                return ds;
            });
        }

        private static T Run<T>(DbCommand cmd, string title, Func<T> action)
        {
            try
            {
                // A connection opened here is not closed by Run and stays open for the caller. A
                // command with no connection is left alone: db.ExecuteDataSet can supply one,
                // while ExecuteNonQuery and ExecuteScalar then throw inside the try and are
                // logged.
                if (cmd.Connection != null && cmd.Connection.State != ConnectionState.Open) cmd.Connection.Open();
                return action();
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(title, ex, cmd.CommandText);
                throw;
            }
        }
    }
}

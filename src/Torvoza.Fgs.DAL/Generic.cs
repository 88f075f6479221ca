/*
 * Answers schema questions and reads system settings from the Options table. Each method builds
 * one SQL string, reads a single value through Commons.GetScalar, and converts it with
 * ConvertService.
 */
using Torvoza.Core;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 通用: 数据库结构与系统选项 (表 Options)
    /// </summary>
    public static class Generic
    {
        /// <summary>表里是否有该列</summary>
        public static bool ExistColumn(string tableName, string columnName)
        {
            // Single quotes are doubled so the names can go inside string literals; for example,
            // it's becomes 'it''s'.
            string sql = string.Format("SELECT COUNT(*) FROM sysColumns WHERE ID=Object_ID('{0}') AND Name='{1}'", tableName.Replace("'", "''"), columnName.Replace("'", "''"));
            return ConvertService.ConvertToInt(Torvoza.Common.Dal.Commons.GetScalar(sql, null)) > 0;
        }

        /// <summary>是否有该表</summary>
        public static bool ExistsTable(string tableName)
        {
            // Object_ID gives null when no such object exists, and the CASE turns that into 0.
            string sql = string.Format("SELECT CASE WHEN Object_ID('{0}') IS NULL THEN 0 ELSE 1 END", tableName.Replace("'", "''"));
            return ConvertService.ConvertToInt(Torvoza.Common.Dal.Commons.GetScalar(sql, null)) > 0;
        }

        /// <summary>系统选项的值, 没有时为空串</summary>
        public static string GetOptions(string name)
        {
            // TOP 1 keeps a single value when a name repeats. No row, or a null Data value, gives
            // an empty string.
            string sql = string.Format("SELECT TOP 1 [Data] FROM Options WHERE [Name]='{0}'", name.Replace("'", "''"));
            return ConvertService.ConvertToString(Torvoza.Common.Dal.Commons.GetScalar(sql, null));
        }

        /// <summary>尺码的最大个数 (系统选项 MaxSizeCount)</summary>
        public static int GetMaxSizeCount()
        {
            // A missing or non-numeric option gives 0.
            return ConvertService.ConvertToInt(GetOptions("MaxSizeCount"));
        }
    }
}

/*
 * Base class for the Dal tests. Each instance points the EOMS_CONNECTION variable at a new
 * temporary SQLite file, builds the EOMS schema in it batch by batch through the Dal itself, seeds
 * area rows, and deletes the file in Dispose. Derived tests seed data through Sql, read it through
 * Query, build input tables with Table, Ids, Set and Row, and use Cols to flatten result rows into
 * strings for one-line asserts.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Kingshop.NewDal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torvoza.Kingshop.NewDal.Tests
{
    /// <summary>
    /// 每个测试一个新的 EOMS 数据库: 由 schema 经 ExecuteSqlString 建成, 带一份地区数据
    /// </summary>
    public abstract class DbTest : IDisposable
    {
        protected readonly KS2_ExpressEBill Dal = new KS2_ExpressEBill();
        /// <summary>
        /// A GUID in the name keeps every test's database file separate.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), "eoms-test-" + Guid.NewGuid().ToString("N") + ".db");
        /// <summary>schema 建成时库里的表</summary>
        protected readonly string[] SchemaTables;

        protected DbTest()
        {
            // This must be set before the Dal first opens the database. The variable is
            // process-wide, which is why test parallelization is turned off for the assembly.
            Environment.SetEnvironmentVariable("EOMS_CONNECTION", "Data Source=" + file);
            string schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema", "EOMS.sql"));
            // The schema script separates batches with GO lines, which are not SQL, so it is split
            // on them and each batch runs on its own.
            foreach (string batch in Regex.Split(schema, @"^\s*GO\s*$", RegexOptions.Multiline)) Dal.ExecuteSqlString(batch);
            // Two districts named 西湖区 sit under different provinces, which the DR2 case in
            // PrintTests relies on.
            Sql(@"INSERT INTO KS2_Area (ID, Name, Type, ParentID) VALUES (330000, N'浙江省', 3, 0), (330100, N'杭州市', 4, 330000),
                (330106, N'西湖区', 5, 330100), (440000, N'广东省', 3, 0), (440300, N'深圳市', 4, 440000), (440305, N'南山区', 5, 440300),
                (360000, N'江西省', 3, 0), (360100, N'南昌市', 4, 360000), (360103, N'西湖区', 5, 360100)");
            // Taken after the area rows, so it is the baseline for checks that a call leaves no
            // tables behind.
            SchemaTables = TableNames();
        }

        protected int Sql(string sql)
        {
            return Dal.ExecuteSqlString(sql);
        }

        protected DataTable Query(string sql)
        {
            // Opens its own Database from DatabaseService instead of going through the Dal, and
            // returns only the first result table.
            Database db = DatabaseService.NewDatabase();
            using (DbCommand cmd = db.GetSqlStringCommand(sql))
            {
                return db.ExecuteDataSet(cmd).Tables[0];
            }
        }

        /// <summary>库 (替身的 SQLite 文件) 里现有的表</summary>
        protected string[] TableNames()
        {
            // Sorted by name, so two snapshots compare element by element with Assert.Equal.
            return Query("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name").Rows.Cast<DataRow>().Select(r => (string)r[0]).ToArray();
        }

        protected object Scalar(string sql)
        {
            return Torvoza.Common.Dal.Commons.GetScalar(sql, null);
        }

        /// <summary>表名、列名与各行的值 → DataTable (列的类型取第一行的值的类型, 没有时为字符串)</summary>
        protected static DataTable Table(string name, string columns, params object[][] rows)
        {
            // Row values must follow the column order, and rows[0] must hold a value for every
            // column or the type lookup throws IndexOutOfRangeException.
            DataTable dt = new DataTable(name);
            string[] names = columns.Split(',');
            for (int i = 0; i < names.Length; i++)
            {
                object first = rows.Length > 0 ? rows[0][i] : null;
                dt.Columns.Add(names[i].Trim(), first == null || first is DBNull ? typeof(string) : first.GetType());
            }
            foreach (object[] row in rows) dt.Rows.Add(row);
            return dt;
        }

        /// <summary>一列的表, 如 RetailOrderID 的列表</summary>
        protected static DataTable Ids(string column, params string[] ids)
        {
            // Each id becomes a one-value row; no ids gives an empty one-column table.
            return Table("T", column, ids.Select(id => Row(id)).ToArray());
        }

        protected static DataSet Set(params DataTable[] tables)
        {
            DataSet ds = new DataSet();
            // AddRange throws if a table already belongs to another DataSet, so each table passed
            // here must be fresh.
            ds.Tables.AddRange(tables);
            return ds;
        }

        /// <summary>一行里几列的值, 以 | 相连</summary>
        protected static string Cols(DataRow row, params string[] names)
        {
            // DBNull.ToString() is an empty string, so null columns show up as empty parts, for
            // example ||DX2|PD-D2.
            return string.Join("|", names.Select(n => row[n].ToString()));
        }

        protected static object[] Row(params object[] values)
        {
            return values;
        }

        public void Dispose()
        {
            // Pooled connections keep the SQLite file open, and clearing them first lets
            // File.Delete remove it.
            SqliteConnection.ClearAllPools();
            File.Delete(file);
        }
    }
}

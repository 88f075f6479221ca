// 替身 (stand-in) 的一部分: 在 SQLite 上执行一个 T-SQL 批。
// 把批切成语句, 自己处理 DECLARE/SET/SELECT @v =/IF ... BEGIN ... END ELSE ..., CREATE FUNCTION (函数体存在表 __TSqlFunction 里,
// 每条连接打开时注册), 其余语句经 TSqlTranslator 改写后交给 SQLite; 结果集按 SQL Server 的类型 (int、bit、datetime ...) 装进 DataTable。
// SELECT ... INTO 按源列的类型建表; 写入数字列的值由触发器转成列的类型; 连接关闭时删去它建的 ## 全局临时表。
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    internal static class TSqlEngine
    {
        private const string FunctionTable = "__TSqlFunction";

        /// <summary>每条连接建的 ## 全局临时表</summary>
        private static readonly ConditionalWeakTable<SqliteConnection, List<string>> GlobalTemps = new ConditionalWeakTable<SqliteConnection, List<string>>();

        internal sealed class BatchResult
        {
            public readonly List<DataTable> Tables = new List<DataTable>();
            public int Affected = -1;
        }

        #region 连接准备

        public static void Prepare(SqliteConnection c)
        {
            c.CreateFunction<object, object, object>("tsql_add", Add);
            // object_id here returns the matching table or view name, or null, while SQL Server
            // returns an integer object id. Only the null test and equality between results behave
            // alike.
            c.CreateFunction<string, string>("object_id", name => ObjectId(c, name));
            // sysColumns here is a temp view whose ID column holds the table name, not SQL
            // Server's integer id, so it matches what object_id returns.
            Scalar(c, "CREATE TEMP VIEW IF NOT EXISTS sysColumns AS SELECT m.name AS ID, p.name AS Name"
                + " FROM main.sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type IN ('table','view')", null);
            if (ObjectId(c, FunctionTable) == null) return;
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT Name, Params, Body FROM " + FunctionTable;
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read()) Register(c, reader.GetString(0), reader.GetString(1), reader.GetString(2));
                }
            }
        }

        /// <summary>T-SQL 的 +: 两边都是字符串时相连, 否则按数字相加 (字符串先转成数字)</summary>
        private static object Add(object a, object b)
        {
            if (a == null || a is DBNull || b == null || b is DBNull) return null;
            if (a is string sa && b is string sb) return sa + sb;
            a = ToNumber(a);
            b = ToNumber(b);
            if (a is long la && b is long lb) return la + lb;
            return Convert.ToDouble(a, CultureInfo.InvariantCulture) + Convert.ToDouble(b, CultureInfo.InvariantCulture);
        }

        private static object ToNumber(object value)
        {
            if (!(value is string text)) return value;
            if (long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long l)) return l;
            if (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
            throw new InvalidCastException("Conversion failed when converting the varchar value '" + text + "' to data type int.");
        }

        /// <summary>
        /// Finds only tables and views in main, ignoring case and stripping brackets and a dbo.
        /// prefix. SQL Server's Object_ID also finds other object kinds, such as procedures and
        /// functions.
        /// </summary>
        private static string ObjectId(SqliteConnection c, string name)
        {
            if (name == null) return null;
            name = name.Trim().Trim('[', ']');
            if (name.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase)) name = name.Substring(4);
            Dictionary<string, object> p = new Dictionary<string, object> { { "name", name } };
            object found = Scalar(c, "SELECT name FROM main.sqlite_master WHERE type IN ('table','view') AND name = @name COLLATE NOCASE", p);
            return found as string;
        }

        private static void Register(SqliteConnection c, string name, string parameters, string body)
        {
            string[] names = parameters.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            c.CreateFunction(name, (object[] args) =>
            {
                Dictionary<string, object> p = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < names.Length; i++) p[names[i]] = i < args.Length ? args[i] : null;
                object value = Scalar(c, "SELECT " + body, p);
                return value is DBNull ? null : value;
            }, false);
        }

        /// <summary>连接关闭时删去它建的 ## 全局临时表, 与 SQL Server 相同</summary>
        public static void DropGlobalTemps(SqliteConnection c)
        {
            if (!GlobalTemps.TryGetValue(c, out List<string> names)) return;
            foreach (string name in names) Scalar(c, "DROP TABLE IF EXISTS " + name, null);
            GlobalTemps.Remove(c);
        }

        #endregion

        #region 执行

        public static BatchResult Execute(SqliteConnection c, string sql, Dictionary<string, object> parameters)
        {
            List<List<Node>> statements = Split(TSqlTranslator.Parse(sql));
            Dictionary<string, object> vars = new Dictionary<string, object>(parameters, StringComparer.OrdinalIgnoreCase);
            BatchResult result = new BatchResult();
            int i = 0;
            while (i < statements.Count) i = Run(c, statements, i, true, vars, result);
            return result;
        }

        /// <summary>执行 (或在不走的分支里跳过) 第 i 条语句, 返回下一条的位置</summary>
        private static int Run(SqliteConnection c, List<List<Node>> statements, int i, bool exec, Dictionary<string, object> vars, BatchResult result)
        {
            List<Node> s = statements[i];
            if (s[0].Is("BEGIN"))
            {
                i++;
                while (i < statements.Count && !statements[i][0].Is("END")) i = Run(c, statements, i, exec, vars, result);
                return i + 1;
            }
            if (s[0].Is("IF"))
            {
                bool condition = exec && Convert.ToInt64(Evaluate(c, "CASE WHEN", s.GetRange(1, s.Count - 1), "THEN 1 ELSE 0 END", vars)) == 1;
                i = Run(c, statements, i + 1, exec && condition, vars, result);
                if (i < statements.Count && statements[i][0].Is("ELSE")) i = Run(c, statements, i + 1, exec && !condition, vars, result);
                return i;
            }
            if (exec) ExecuteStatement(c, s, vars, result);
            return i + 1;
        }

        private static void ExecuteStatement(SqliteConnection c, List<Node> s, Dictionary<string, object> vars, BatchResult result)
        {
            if (s[0].Is("DECLARE"))
            {
                foreach (List<Node> item in TSqlTranslator.SplitComma(s.GetRange(1, s.Count - 1)))
                {
                    int eq = item.FindIndex(x => x.IsSym("="));
                    // The declared type is not applied, so DECLARE @n INT = '5' holds the text '5'
                    // here, while SQL Server stores the number 5.
                    vars[item[0].Text.TrimStart('@')] = eq < 0 ? null : Evaluate(c, string.Empty, item.GetRange(eq + 1, item.Count - eq - 1), string.Empty, vars);
                }
                return;
            }
            if (s[0].Is("SET"))
            {
                if (s.Count > 2 && s[1].Kind == TokKind.Param && s[2].IsSym("="))
                    vars[s[1].Text.TrimStart('@')] = Evaluate(c, string.Empty, s.GetRange(3, s.Count - 3), string.Empty, vars);
                // SET options such as NOCOUNT ON are ignored here. ExecuteNonQuery still returns
                // the changed-row count, whereas SQL Server returns -1 under NOCOUNT ON.
                return; // SET NOCOUNT ON 等选项
            }
            if (s[0].Is("SELECT") && s.Count > 2 && s[1].Kind == TokKind.Param && s[2].IsSym("="))
            {
                AssignBySelect(c, s, vars);
                return;
            }
            if (s[0].Is("CREATE") && s.Count > 2 && s[1].Is("FUNCTION"))
            {
                CreateFunction(c, TSqlTranslator.Rewrite(s));
                return;
            }

            string sql = TSqlTranslator.Translate(s, out string createdTable);
            if (createdTable != null) sql = CreateInto(c, createdTable, sql, s, vars);
            bool table = (s[0].Is("CREATE") || s[0].Is("ALTER")) && s.Count > 2 && s[1].Is("TABLE");
            if (table && s[0].Is("ALTER")) StoreTriggers(c, s[2].Text, false);
            using (SqliteCommand cmd = Command(c, sql, s, vars))
            {
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0) result.Tables.Add(ToTable(reader, ColumnTypes(c, reader, s, vars)));
                    }
                    while (reader.NextResult());
                }
            }
            if (table) StoreTriggers(c, s[2].Text, true);
            if (table && s[0].Is("CREATE") && s[2].Text.StartsWith("\"##", StringComparison.Ordinal)) GlobalTemps.GetOrCreateValue(c).Add(s[2].Text);
            long affected = -1;
            if (createdTable != null) affected = (long)Scalar(c, "SELECT COUNT(*) FROM " + createdTable, null);
            else if (s[0].Is("INSERT") || s[0].Is("UPDATE") || s[0].Is("DELETE")) affected = (long)Scalar(c, "SELECT changes()", null);
            if (affected >= 0) result.Affected = Math.Max(result.Affected, 0) + (int)affected;
        }

        /// <summary>SELECT ... INTO t: 按各列在 SQL Server 里的类型建表 t (文本列不区分大小写), 返回把行写入 t 的 INSERT ... SELECT</summary>
        private static string CreateInto(SqliteConnection c, string table, string select, List<Node> s, Dictionary<string, object> vars)
        {
            List<string> columns = new List<string>();
            using (SqliteCommand cmd = Command(c, select, s, vars))
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                string[] types = ColumnTypes(c, reader, s, vars);
                for (int i = 0; i < types.Length; i++) columns.Add("[" + reader.GetName(i) + "] " + (types[i].Length > 0 ? types[i] : "COLLATE NOCASE"));
            }
            ExecuteStatement(c, TSqlTranslator.Parse("CREATE TABLE " + table + " (" + string.Join(", ", columns) + ")"), vars, new BatchResult());
            return "INSERT INTO " + table + " " + select;
        }

        /// <summary>
        /// SQL Server 写入数字列时转成列的类型: '' 存为 0, 小数按列的小数位数四舍五入。
        /// SQLite 没有这一步, 由表上的触发器补上 (ALTER TABLE 前先删去, 之后按新的列重建)
        /// </summary>
        private static void StoreTriggers(SqliteConnection c, string table, bool create)
        {
            string name = table.Trim('"');
            foreach (string e in new[] { "INSERT", "UPDATE" }) Scalar(c, "DROP TRIGGER IF EXISTS \"" + name + "__" + e + "\"", null);
            if (!create) return;
            List<string> when = new List<string>();
            List<string> set = new List<string>();
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT name, type FROM pragma_table_info(@t)";
                cmd.Parameters.AddWithValue("@t", name);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string column = "\"" + reader.GetString(0) + "\"";
                        string type = reader.GetString(1).ToUpperInvariant();
                        string condition, value;
                        if (type.Contains("INT"))
                        {
                            condition = "{0} = ''";
                            value = "0";
                        }
                        else if (type.StartsWith("DEC", StringComparison.Ordinal) || type.StartsWith("NUMERIC", StringComparison.Ordinal))
                        {
                            int comma = type.IndexOf(',');
                            string scale = comma < 0 ? "0" : type.Substring(comma + 1).Trim(')', ' ');
                            condition = "typeof({0}) = 'real' AND {0} <> round({0}, " + scale + ")";
                            value = "round({0}, " + scale + ")";
                        }
                        else continue;
                        when.Add(string.Format(condition, "NEW." + column));
                        set.Add(column + " = CASE WHEN " + string.Format(condition, column) + " THEN " + string.Format(value, column) + " ELSE " + column + " END");
                    }
                }
            }
            if (set.Count == 0) return;
            foreach (string e in new[] { "INSERT", "UPDATE" })
            {
                Scalar(c, "CREATE TRIGGER \"" + name + "__" + e + "\" AFTER " + e + " ON \"" + name + "\" WHEN " + string.Join(" OR ", when)
                    + " BEGIN UPDATE \"" + name + "\" SET " + string.Join(", ", set) + " WHERE rowid = NEW.rowid; END", null);
            }
        }

        /// <summary>SELECT @a = x, @b = y FROM ... : 取最后一行的值</summary>
        private static void AssignBySelect(SqliteConnection c, List<Node> s, Dictionary<string, object> vars)
        {
            int from = s.FindIndex(x => x.Is("FROM"));
            List<Node> list = s.GetRange(1, (from < 0 ? s.Count : from) - 1);
            List<string> names = new List<string>();
            List<Node> select = new List<Node> { new Node(TokKind.Word, "SELECT") };
            foreach (List<Node> item in TSqlTranslator.SplitComma(list))
            {
                if (names.Count > 0) select.Add(new Node(TokKind.Sym, ","));
                names.Add(item[0].Text.TrimStart('@'));
                select.AddRange(item.Skip(2));
            }
            if (from >= 0) select.AddRange(s.Skip(from));
            using (SqliteCommand cmd = Command(c, TSqlTranslator.Translate(select, out _), select, vars))
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    for (int k = 0; k < names.Count; k++) vars[names[k]] = reader.GetValue(k);
                }
            }
        }

        /// <summary>CREATE FUNCTION dbo.F(@a ...) RETURNS ... AS BEGIN RETURN (...) END: 存下函数体并在本连接上注册</summary>
        private static void CreateFunction(SqliteConnection c, List<Node> s)
        {
            string name = s[2].Text.Trim('"');
            string parameters = string.Join(",", TSqlTranslator.SplitComma(s[3].Kids).Where(p => p.Count > 0).Select(p => p[0].Text.TrimStart('@')));
            int ret = s.FindIndex(x => x.Is("RETURN"));
            int end = s[s.Count - 1].Is("END") ? s.Count - 1 : s.Count;
            // Only the expression after RETURN is kept as the body. Any statements before RETURN
            // in a function body are never run, unlike in SQL Server.
            string body = TSqlTranslator.Emit(s.GetRange(ret + 1, end - ret - 1));
            Scalar(c, "CREATE TABLE IF NOT EXISTS " + FunctionTable + " (Name TEXT PRIMARY KEY COLLATE NOCASE, Params TEXT, Body TEXT)", null);
            Dictionary<string, object> p = new Dictionary<string, object> { { "n", name }, { "p", parameters }, { "b", body } };
            Scalar(c, "INSERT OR REPLACE INTO " + FunctionTable + " (Name, Params, Body) VALUES (@n, @p, @b)", p);
            Register(c, name, parameters, body);
        }

        private static object Evaluate(SqliteConnection c, string before, List<Node> expression, string after, Dictionary<string, object> vars)
        {
            string sql = "SELECT " + before + " " + TSqlTranslator.Emit(TSqlTranslator.Rewrite(expression)) + " " + after;
            using (SqliteCommand cmd = Command(c, sql, expression, vars))
            {
                object value = cmd.ExecuteScalar();
                return value is DBNull ? null : value;
            }
        }

        private static SqliteCommand Command(SqliteConnection c, string sql, List<Node> statement, Dictionary<string, object> vars)
        {
            SqliteCommand cmd = c.CreateCommand();
            cmd.CommandText = sql;
            foreach (string name in TSqlTranslator.Params(statement).Select(p => p.Text.TrimStart('@')).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!vars.TryGetValue(name, out object value))
                    throw new InvalidOperationException("Must declare the scalar variable \"@" + name + "\".");
                cmd.Parameters.AddWithValue("@" + name, value ?? DBNull.Value);
            }
            return cmd;
        }

        private static object Scalar(SqliteConnection c, string sql, Dictionary<string, object> parameters)
        {
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                if (parameters != null)
                    foreach (KeyValuePair<string, object> p in parameters) cmd.Parameters.AddWithValue("@" + p.Key, p.Value ?? DBNull.Value);
                return cmd.ExecuteScalar();
            }
        }

        #endregion

        #region 切分语句

        private static readonly HashSet<string> Starters = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "BEGIN", "END", "ELSE", "CREATE", "DROP", "ALTER", "TRUNCATE", "RETURN",
        };

        /// <summary>T-SQL 的语句之间可以没有分号: 按语句的开头关键字切分</summary>
        private static List<List<Node>> Split(List<Node> nodes)
        {
            List<List<Node>> statements = new List<List<Node>>();
            List<Node> current = new List<Node>();
            int caseDepth = 0;
            foreach (Node node in nodes)
            {
                if (node.IsSym(";"))
                {
                    Flush(statements, ref current);
                    continue;
                }
                bool block = false;
                if (node.Kind == TokKind.Word && current.Count > 0 && current[0].Is("CREATE") && current.Count > 1
                    && (current[1].Is("FUNCTION") || current[1].Is("VIEW") || current[1].Is("PROCEDURE")))
                {
                    // 函数与视图独占一个批
                }
                else if (node.Is("CASE"))
                {
                    caseDepth++;
                }
                else if ((node.Is("END") || node.Is("ELSE")) && caseDepth > 0)
                {
                    if (node.Is("END")) caseDepth--;
                }
                else if (node.Kind == TokKind.Word && Starters.Contains(node.Text) && current.Count > 0 && !Belongs(node, current))
                {
                    Flush(statements, ref current);
                    block = node.Is("BEGIN") || node.Is("END") || node.Is("ELSE");
                }
                else if (node.Is("BEGIN") || node.Is("END") || node.Is("ELSE"))
                {
                    block = true;
                }
                current.Add(node);
                if (block) Flush(statements, ref current);
            }
            Flush(statements, ref current);
            return statements;
        }

        private static bool Belongs(Node node, List<Node> current)
        {
            Node last = current[current.Count - 1];
            if (node.Is("SELECT"))
                return last.Is("UNION") || last.Is("ALL") || last.Is("EXCEPT") || last.Is("INTERSECT")
                    || (current[0].Is("INSERT") && !current.Any(x => x.Is("SELECT") || x.Is("VALUES")));
            if (node.Is("SET")) return current[0].Is("UPDATE") && !current.Any(x => x.Is("SET"));
            return node.Is("DROP") && current[0].Is("ALTER") && current.Count == 3;
        }

        private static void Flush(List<List<Node>> statements, ref List<Node> current)
        {
            if (current.Count > 0) statements.Add(current);
            current = new List<Node>();
        }

        #endregion

        #region 值与结果集

        /// <summary>参数或行的值转成 SQLite 能绑定的值; 字符串类型的参数按 SQL Server 的 varchar 传入</summary>
        public static object ToSqliteValue(object value, DbType? dbType)
        {
            if (value == null || value is DBNull) return DBNull.Value;
            if (value is string text && (dbType == DbType.DateTime || dbType == DbType.Date || dbType == DbType.DateTime2))
                value = DateTime.Parse(text, CultureInfo.InvariantCulture);
            if (value is DateTime time) return time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            if (dbType == DbType.AnsiString || dbType == DbType.String || dbType == DbType.AnsiStringFixedLength || dbType == DbType.StringFixedLength)
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (value is bool flag) return flag ? 1L : 0L;
            // Decimals are bound as double, so digits beyond double precision are lost, unlike SQL
            // Server's decimal parameters.
            if (value is decimal number) return (double)number;
            if (value is Enum) return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            if (value is Guid) return value.ToString();
            return value;
        }

        /// <summary>读出一个结果集; 列的类型取自 ColumnTypes, 没有时按值推断 (整数为 int)</summary>
        private static DataTable ToTable(SqliteDataReader reader, string[] declared)
        {
            int count = reader.FieldCount;
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] values = new object[count];
                reader.GetValues(values);
                rows.Add(values);
            }

            DataTable table = new DataTable();
            for (int i = 0; i < count; i++)
            {
                // Types come from declared column types or from the values. An untyped computed
                // column with no rows therefore comes out as string, whereas SQL Server always
                // reports the type of the expression.
                Type type = TypeOf(declared[i].ToUpperInvariant(), rows.Select(r => r[i]).Where(v => !(v is DBNull)).ToList());
                string name = reader.GetName(i);
                string unique = name;
                for (int n = 1; table.Columns.Contains(unique); n++) unique = name + n;
                table.Columns.Add(unique, type);
            }
            foreach (object[] values in rows)
            {
                for (int i = 0; i < count; i++)
                {
                    if (!(values[i] is DBNull)) values[i] = ConvertTo(values[i], table.Columns[i].DataType);
                }
                table.Rows.Add(values);
            }
            table.AcceptChanges();
            return table;
        }

        /// <summary>
        /// 结果集各列在 SQL Server 里的类型: 取自表列的用该列的声明类型; 计算列用 CAST/CONVERT 的目标类型,
        /// 否则用它由之算出的列中优先级最高的数字、bit 或日期类型; 都没有时为空 (按值推断)
        /// </summary>
        private static string[] ColumnTypes(SqliteConnection c, SqliteDataReader reader, List<Node> statement, Dictionary<string, object> vars)
        {
            string[] types = Origins(c, reader);
            List<List<Node>> items = TSqlTranslator.SelectItems(statement, out List<Node> from);
            if (items == null || items.Count != types.Length) return types;
            for (int i = 0; i < types.Length; i++)
            {
                if (types[i].Length > 0) continue;
                List<string> sourceTypes = new List<string>();
                List<List<Node>> probes = new List<List<Node>>();
                TSqlTranslator.Sources(items[i], from, sourceTypes, probes);
                if (items[i].Count == 2 && items[i][0].Is("CAST"))
                {
                    types[i] = sourceTypes[0];
                    continue;
                }
                foreach (List<Node> probe in probes)
                {
                    try
                    {
                        using (SqliteCommand cmd = Command(c, TSqlTranslator.Emit(probe), probe, vars))
                        using (SqliteDataReader source = cmd.ExecuteReader())
                        {
                            sourceTypes.Add(Origins(c, source)[0]);
                        }
                    }
                    catch (SqliteException)
                    {
                        // 找不到来源列: 按值推断
                    }
                }
                foreach (string type in sourceTypes)
                {
                    if (Rank(type) > Rank(types[i])) types[i] = type;
                }
            }
            return types;
        }

        /// <summary>结果集各列取自的表列的声明类型 (计算列为空)</summary>
        private static string[] Origins(SqliteConnection c, SqliteDataReader reader)
        {
            DataTable schema = reader.GetSchemaTable();
            string[] types = new string[reader.FieldCount];
            for (int i = 0; i < types.Length; i++)
            {
                DataRow row = schema.Rows[i];
                Dictionary<string, object> p = new Dictionary<string, object> { { "t", row["BaseTableName"] }, { "n", row["BaseColumnName"] } };
                types[i] = row["BaseTableName"] is string ? Convert.ToString(Scalar(c, "SELECT type FROM pragma_table_info(@t) WHERE name = @n COLLATE NOCASE", p)) : string.Empty;
            }
            return types;
        }

        /// <summary>SQL Server 的类型优先级 (只排数字、bit 与日期; 其余为 0)</summary>
        private static int Rank(string type)
        {
            type = type.ToUpperInvariant();
            if (type.Contains("DATE") || type.Contains("TIME")) return 6;
            // FLOAT and REAL share one rank here, while SQL Server ranks float above real.
            if (type.Contains("FLOAT") || type.Contains("REAL")) return 5;
            if (type.StartsWith("DEC", StringComparison.Ordinal) || type.StartsWith("NUMERIC", StringComparison.Ordinal)) return 4;
            if (type.Contains("BIGINT")) return 3;
            if (type.Contains("INT")) return 2;
            return type.Contains("BIT") ? 1 : 0;
        }

        private static Type TypeOf(string declared, List<object> values)
        {
            if (declared.Contains("BIGINT")) return Fits(values, typeof(long));
            if (declared.Contains("BIT")) return Fits(values, typeof(bool));
            if (declared.Contains("INT") && declared != "INTEGER") return Fits(values, typeof(int));
            if (declared.Contains("CHAR") || declared.Contains("TEXT") || declared.Contains("CLOB")) return typeof(string);
            if (declared.Contains("DATE") || declared.Contains("TIME")) return Fits(values, typeof(DateTime));
            if (declared.Contains("DEC") || declared.Contains("NUMERIC") || declared.Contains("MONEY")) return Fits(values, typeof(decimal));
            if (declared.Contains("FLOAT") || declared.Contains("REAL") || declared.Contains("DOUBLE")) return Fits(values, typeof(double));

            if (values.Count == 0) return typeof(string);
            if (values.All(v => v is long)) return values.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? typeof(int) : typeof(long);
            if (values.All(v => v is long || v is double)) return typeof(double);
            if (values.All(v => v is byte[])) return typeof(byte[]);
            return typeof(string);
        }

        /// <summary>值都能转成该类型时用它, 否则用字符串</summary>
        private static Type Fits(List<object> values, Type type)
        {
            try
            {
                foreach (object value in values) ConvertTo(value, type);
                return type;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return typeof(string);
            }
        }

        private static object ConvertTo(object value, Type type)
        {
            if (type == typeof(string) && value is double d) return d.ToString(CultureInfo.InvariantCulture);
            if (type == typeof(bool) && value is string s) return s == "1" || (s != "0" && bool.Parse(s));
            if (type == typeof(byte[])) return value;
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        #endregion
    }
}

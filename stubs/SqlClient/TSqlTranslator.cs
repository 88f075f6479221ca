// 替身 (stand-in) 的一部分: 把 DAL 与 schema 发出的 T-SQL 语句改写成 SQLite 能执行的 SQL。
// 先分词并按括号建树, 再逐层改写: ISNULL/GETDATE/CONVERT/WITH(NOLOCK)/TOP/字符串与数字的 +,
// 以及 SELECT ... INTO、UPDATE ... FROM、DELETE a FROM ... 这些 SQLite 没有的语句形式; 并找出计算列由之算出的列或 CAST 类型。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace System.Data.SqlClient
{
    internal enum TokKind { Word, Ident, Str, Num, Param, Sym, Group, Raw }

    internal sealed class Node
    {
        public Node(TokKind kind, string text, List<Node> kids = null)
        {
            Kind = kind;
            Text = text;
            Kids = kids;
        }

        public TokKind Kind;
        public string Text;
        public List<Node> Kids;

        public bool Is(string word)
        {
            return Kind == TokKind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsSym(string sym)
        {
            return Kind == TokKind.Sym && Text == sym;
        }
    }

    internal static class TSqlTranslator
    {
        private static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "ON", "JOIN", "INNER", "LEFT", "RIGHT", "OUTER", "FULL", "CROSS",
            "AS", "CASE", "WHEN", "THEN", "ELSE", "END", "LIKE", "IN", "IS", "BETWEEN", "BY", "ORDER", "GROUP", "HAVING",
            "SET", "INTO", "VALUES", "UNION", "ALL", "DISTINCT", "TOP", "EXISTS", "LIMIT", "DESC", "ASC", "INSERT", "UPDATE",
            "DELETE", "IF", "BEGIN", "RETURN", "DECLARE", "OVER", "PARTITION", "ESCAPE", "COLLATE", "WITH", "NULL",
        };

        #region 分词与建树

        public static List<Node> Parse(string sql)
        {
            Stack<List<Node>> stack = new Stack<List<Node>>();
            List<Node> current = new List<Node>();
            foreach (Node tok in Tokenize(sql))
            {
                if (tok.IsSym("("))
                {
                    stack.Push(current);
                    current = new List<Node>();
                }
                else if (tok.IsSym(")"))
                {
                    if (stack.Count == 0) throw new InvalidOperationException("Incorrect syntax near ')'.");
                    Node group = new Node(TokKind.Group, null, current);
                    current = stack.Pop();
                    current.Add(group);
                }
                else
                {
                    current.Add(tok);
                }
            }
            if (stack.Count > 0) throw new InvalidOperationException("Incorrect syntax: missing ')'.");
            return current;
        }

        private static IEnumerable<Node> Tokenize(string s)
        {
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < s.Length && s[i + 1] == '-')
                {
                    while (i < s.Length && s[i] != '\n') i++;
                    continue;
                }
                if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
                {
                    int close = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = close < 0 ? s.Length : close + 2;
                    continue;
                }
                int start = i;
                if ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\'')
                {
                    i++;
                    start = i;
                    c = '\'';
                }
                if (c == '\'')
                {
                    i++;
                    while (i < s.Length)
                    {
                        if (s[i] == '\'' && i + 1 < s.Length && s[i + 1] == '\'') i += 2;
                        else if (s[i] == '\'') break;
                        else i++;
                    }
                    i++;
                    // An unclosed quote runs to the end of the text as one string, where SQL
                    // Server reports an unclosed quotation mark.
                    yield return new Node(TokKind.Str, s.Substring(start, Math.Min(i, s.Length) - start));
                }
                else if (c == '[' || c == '"')
                {
                    // A bracketed name ends at the first ], so the ]] escape that SQL Server
                    // accepts inside brackets is not handled.
                    int close = s.IndexOf(c == '[' ? ']' : '"', i + 1);
                    i = close < 0 ? s.Length : close + 1;
                    yield return new Node(TokKind.Ident, "\"" + s.Substring(start + 1, i - start - 2).Replace("\"", "\"\"") + "\"");
                }
                else if (c == '@')
                {
                    i++;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@' || s[i] == '#' || s[i] == '$')) i++;
                    yield return new Node(TokKind.Param, s.Substring(start, i - start));
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    // Numbers take only digits and dots, so T-SQL exponent forms such as 1E5 and
                    // binary literals such as 0x1F come out as a number followed by a word.
                    yield return new Node(TokKind.Num, s.Substring(start, i - start));
                }
                else if (char.IsLetter(c) || c == '_' || c == '#')
                {
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '$')) i++;
                    string word = s.Substring(start, i - start);
                    // 含 # 的名字 (临时表 ##xxx 及其索引 IX_##xxx) 在 SQLite 里要加引号
                    yield return word.Contains('#') ? new Node(TokKind.Ident, "\"" + word + "\"") : new Node(TokKind.Word, word);
                }
                else
                {
                    string two = i + 1 < s.Length ? s.Substring(i, 2) : string.Empty;
                    // Only these pairs form one symbol, so T-SQL compound assignments such as +=
                    // and *= split into two symbols.
                    if (two == "<>" || two == "<=" || two == ">=" || two == "!=" || two == "||")
                    {
                        i += 2;
                        yield return new Node(TokKind.Sym, two);
                    }
                    else
                    {
                        i++;
                        yield return new Node(TokKind.Sym, c.ToString());
                    }
                }
            }
        }

        public static string Emit(IEnumerable<Node> nodes)
        {
            StringBuilder sb = new StringBuilder();
            Node previous = null;
            foreach (Node node in nodes)
            {
                if (previous != null && !previous.IsSym(".") && !node.IsSym(".") && !node.IsSym(",")) sb.Append(' ');
                sb.Append(node.Kind == TokKind.Group ? "(" + Emit(node.Kids) + ")" : node.Text);
                previous = node;
            }
            return sb.ToString();
        }

        /// <summary>按本层的逗号切分</summary>
        public static List<List<Node>> SplitComma(List<Node> nodes)
        {
            List<List<Node>> parts = new List<List<Node>> { new List<Node>() };
            foreach (Node node in nodes)
            {
                if (node.IsSym(",")) parts.Add(new List<Node>());
                else parts[parts.Count - 1].Add(node);
            }
            return parts;
        }

        public static IEnumerable<Node> Params(List<Node> nodes)
        {
            foreach (Node node in nodes)
            {
                if (node.Kind == TokKind.Param) yield return node;
                if (node.Kind == TokKind.Group)
                    foreach (Node inner in Params(node.Kids)) yield return inner;
            }
        }

        #endregion

        #region 表达式改写

        /// <summary>逐层 (先内层) 改写函数、类型、TOP 与 +</summary>
        public static List<Node> Rewrite(List<Node> n)
        {
            for (int i = 0; i < n.Count; i++)
            {
                Node node = n[i];
                Node next = i + 1 < n.Count ? n[i + 1] : null;
                if (node.Is("WITH") && next != null && next.Kind == TokKind.Group && next.Kids.Count == 1 && next.Kids[0].Is("NOLOCK"))
                {
                    // NOLOCK is dropped only when it is the sole hint inside WITH; any other table
                    // hints are left as written.
                    n.RemoveRange(i--, 2);
                }
                else if (node.Is("dbo") && next != null && next.IsSym("."))
                {
                    // Only the dbo prefix is removed; any other schema name is kept, and SQLite
                    // reads it as the name of an attached database.
                    n.RemoveRange(i--, 2);
                }
                else if (node.Is("CLUSTERED") || node.Is("NONCLUSTERED"))
                {
                    n.RemoveAt(i--);
                }
                else if (node.Is("GETDATE") && next != null && next.Kind == TokKind.Group && next.Kids.Count == 0)
                {
                    n.RemoveAt(i + 1);
                    // SQLite's datetime gives text of the form YYYY-MM-DD HH:MM:SS with no
                    // fractional seconds, whereas SQL Server's GETDATE returns a datetime that
                    // keeps milliseconds.
                    n[i] = new Node(TokKind.Raw, "datetime('now','localtime')");
                }
                else if (node.Is("ISNULL") && next != null && next.Kind == TokKind.Group)
                {
                    // ISNULL 的结果与 SQL Server 默认排序规则一样不区分大小写
                    node.Text = "IFNULL";
                    // SQLite's NOCASE folds only ASCII letters, so this matches SQL Server's
                    // case-insensitive comparison only for ASCII text.
                    n[i] = new Node(TokKind.Group, null, new List<Node> { node, next, new Node(TokKind.Word, "COLLATE"), new Node(TokKind.Word, "NOCASE") });
                    n.RemoveAt(i + 1);
                }
                else if (node.Is("STRING_AGG"))
                {
                    // Only the name changes; a WITHIN GROUP ordering clause, which STRING_AGG
                    // accepts, is left in place, and SQLite does not accept it.
                    node.Text = "group_concat";
                }
                else if (node.Is("CONVERT") && next != null && next.Kind == TokKind.Group)
                {
                    List<List<Node>> args = SplitComma(next.Kids);
                    node.Text = "CAST";
                    // CONVERT(type, expr[, style]) becomes CAST(expr AS type). A third style
                    // argument is dropped, so formats that SQL Server chooses by style are not
                    // applied, and the cast follows SQLite's conversion rules.
                    next.Kids = args[1].Concat(new[] { new Node(TokKind.Word, "AS") }).Concat(args[0]).ToList();
                }
                else if ((node.Is("VARCHAR") || node.Is("NVARCHAR") || node.Is("VARBINARY")) && next != null
                    && next.Kind == TokKind.Group && next.Kids.Count == 1 && next.Kids[0].Is("MAX"))
                {
                    n.RemoveAt(i + 1);
                }
            }
            foreach (Node node in n)
            {
                if (node.Kind == TokKind.Group) node.Kids = DetachOrderBy(Rewrite(node.Kids));
            }
            RewriteTop(n);
            RewritePlus(n);
            return n;
        }

        /// <summary>SELECT [DISTINCT] TOP n → LIMIT n; UNION 的一支用子查询包起来</summary>
        private static void RewriteTop(List<Node> n)
        {
            bool compound = n.Any(x => x.Is("UNION") || x.Is("EXCEPT") || x.Is("INTERSECT"));
            for (int i = 0; i < n.Count; i++)
            {
                if (!n[i].Is("SELECT")) continue;
                int t = i + 1;
                if (t < n.Count && n[t].Is("DISTINCT")) t++;
                if (t + 1 >= n.Count || !n[t].Is("TOP")) continue;
                // Only the single token after TOP becomes the LIMIT, so TOP n PERCENT and WITH
                // TIES, both valid T-SQL, are not translated.
                Node count = n[t + 1];
                n.RemoveRange(t, 2);
                int end = i + 1;
                while (end < n.Count && !n[end].Is("UNION") && !n[end].Is("EXCEPT") && !n[end].Is("INTERSECT") && !(compound && n[end].Is("ORDER"))) end++;
                List<Node> limit = new List<Node> { new Node(TokKind.Word, "LIMIT"), count };
                if (compound)
                {
                    List<Node> branch = n.GetRange(i, end - i).Concat(limit).ToList();
                    n.RemoveRange(i, end - i);
                    n.InsertRange(i, new[] { new Node(TokKind.Word, "SELECT"), new Node(TokKind.Sym, "*"), new Node(TokKind.Word, "FROM"), new Node(TokKind.Group, null, branch) });
                }
                else
                {
                    n.InsertRange(end, limit);
                }
            }
        }

        /// <summary>
        /// SQLite 的子查询里 ORDER BY 看不到外层的列: (SELECT x FROM ... ORDER BY o LIMIT 1)
        /// → (SELECT __v FROM (SELECT x AS __v, o AS __o0 FROM ...) ORDER BY __o0 LIMIT 1)
        /// </summary>
        private static List<Node> DetachOrderBy(List<Node> k)
        {
            int order = k.FindIndex(x => x.Is("ORDER"));
            int from = k.FindIndex(x => x.Is("FROM"));
            if (k.Count == 0 || !k[0].Is("SELECT") || order < 0 || from < 0 || k.Any(x => x.Is("UNION"))) return k;
            int first = k[1].Is("DISTINCT") ? 2 : 1;
            List<List<Node>> items = SplitComma(k.GetRange(first, from - first));
            if (items.Count != 1) return k;
            List<Node> item = WithoutAlias(items[0]);
            int limit = k.FindIndex(order, x => x.Is("LIMIT"));
            int end = limit < 0 ? k.Count : limit;

            List<Node> inner = k.GetRange(0, first).Concat(item).Concat(new[] { new Node(TokKind.Word, "AS"), new Node(TokKind.Word, "__v") }).ToList();
            List<Node> outer = new List<Node> { new Node(TokKind.Word, "SELECT"), new Node(TokKind.Word, "__v"), new Node(TokKind.Word, "FROM"), null, new Node(TokKind.Word, "ORDER"), new Node(TokKind.Word, "BY") };
            List<List<Node>> terms = SplitComma(k.GetRange(order + 2, end - order - 2));
            for (int i = 0; i < terms.Count; i++)
            {
                List<Node> term = terms[i];
                bool direction = term[term.Count - 1].Is("ASC") || term[term.Count - 1].Is("DESC");
                inner.Add(new Node(TokKind.Sym, ","));
                inner.AddRange(term.GetRange(0, direction ? term.Count - 1 : term.Count));
                inner.Add(new Node(TokKind.Word, "AS"));
                inner.Add(new Node(TokKind.Word, "__o" + i));
                if (i > 0) outer.Add(new Node(TokKind.Sym, ","));
                outer.Add(new Node(TokKind.Word, "__o" + i));
                if (direction) outer.Add(term[term.Count - 1]);
            }
            inner.AddRange(k.GetRange(from, order - from));
            outer[3] = new Node(TokKind.Group, null, inner);
            outer.AddRange(k.GetRange(end, k.Count - end));
            return outer;
        }

        /// <summary>a + b → tsql_add(a, b): 字符串相连, 数字相加, 与 SQL Server 相同</summary>
        private static void RewritePlus(List<Node> n)
        {
            for (int i = 1; i < n.Count; i++)
            {
                if (!n[i].IsSym("+") || !IsOperandEnd(n[i - 1]) || i + 1 >= n.Count) continue;
                // T-SQL gives bitwise &, ^ and | the same level as +, but the left operand stops
                // at them here, so a & b + c becomes a & tsql_add(b, c) rather than (a & b) + c.
                int s = BackTerm(n, i - 1);
                while (s >= 2 && n[s - 1].IsSym("-") && IsOperandEnd(n[s - 2])) s = BackTerm(n, s - 2);
                int e = FwdTerm(n, i + 1);
                List<Node> args = n.GetRange(s, i - s);
                args.Add(new Node(TokKind.Sym, ","));
                args.AddRange(n.GetRange(i + 1, e - i - 1));
                n.RemoveRange(s, e - s);
                n.InsertRange(s, new[] { new Node(TokKind.Word, "tsql_add"), new Node(TokKind.Group, null, args) });
                i = s + 1;
            }
        }

        private static bool IsName(Node node)
        {
            return node.Kind == TokKind.Ident || (node.Kind == TokKind.Word && !Keywords.Contains(node.Text));
        }

        private static bool IsOperandEnd(Node node)
        {
            return node.Kind == TokKind.Group || node.Kind == TokKind.Str || node.Kind == TokKind.Num || node.Kind == TokKind.Param
                || node.Kind == TokKind.Raw || IsName(node) || node.Is("END") || node.Is("NULL");
        }

        private static bool IsMulOp(Node node)
        {
            return node.IsSym("*") || node.IsSym("/") || node.IsSym("%");
        }

        private static int BackTerm(List<Node> n, int j)
        {
            int k = BackPrimary(n, j);
            while (k >= 2 && IsMulOp(n[k - 1])) k = BackPrimary(n, k - 2);
            return k;
        }

        private static int BackPrimary(List<Node> n, int j)
        {
            int k = j;
            if (n[k].Is("END"))
            {
                for (int depth = 0; k >= 0; k--)
                {
                    if (n[k].Is("END")) depth++;
                    else if (n[k].Is("CASE") && --depth == 0) break;
                }
            }
            else if (n[k].Kind == TokKind.Group && k > 0 && IsName(n[k - 1]))
            {
                k--;
            }
            while (k >= 2 && n[k - 1].IsSym(".") && IsName(n[k - 2])) k -= 2;
            if (k >= 1 && (n[k - 1].IsSym("-") || n[k - 1].IsSym("+")) && (k < 2 || !IsOperandEnd(n[k - 2]))) k--;
            return k;
        }

        private static int FwdTerm(List<Node> n, int j)
        {
            int e = FwdPrimary(n, j);
            while (e < n.Count && IsMulOp(n[e])) e = FwdPrimary(n, e + 1);
            return e;
        }

        private static int FwdPrimary(List<Node> n, int j)
        {
            int k = j;
            if (k < n.Count - 1 && (n[k].IsSym("-") || n[k].IsSym("+"))) k++;
            if (n[k].Is("CASE"))
            {
                for (int depth = 0; k < n.Count; k++)
                {
                    if (n[k].Is("CASE")) depth++;
                    else if (n[k].Is("END") && --depth == 0) return k + 1;
                }
                return n.Count;
            }
            if (IsName(n[k]))
            {
                k++;
                while (k + 1 < n.Count && n[k].IsSym(".") && (IsName(n[k + 1]) || n[k + 1].IsSym("*"))) k += 2;
                if (k < n.Count && n[k].Kind == TokKind.Group) k++;
                return k;
            }
            return k + 1;
        }

        #endregion

        #region 结果列的来源

        private static readonly HashSet<string> ClauseEnds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "FROM", "WHERE", "GROUP", "HAVING", "ORDER", "UNION", "EXCEPT", "INTERSECT", "LIMIT",
        };

        /// <summary>改写后的 (子)查询的 SELECT 列表各项 (去掉别名) 与它的 FROM 子句 (不含 WHERE 及其后); 不是 SELECT 时为 null</summary>
        public static List<List<Node>> SelectItems(List<Node> q, out List<Node> from)
        {
            from = null;
            if (q.Count == 0 || !q[0].Is("SELECT")) return null;
            int first = q.Count > 1 && q[1].Is("DISTINCT") ? 2 : 1;
            int end = q.FindIndex(first, x => x.Kind == TokKind.Word && ClauseEnds.Contains(x.Text));
            if (end < 0) end = q.Count;
            if (end < q.Count && q[end].Is("FROM"))
            {
                int stop = q.FindIndex(end + 1, x => x.Kind == TokKind.Word && ClauseEnds.Contains(x.Text));
                from = q.GetRange(end, (stop < 0 ? q.Count : stop) - end);
            }
            return SplitComma(q.GetRange(first, end - first)).Select(WithoutAlias).ToList();
        }

        /// <summary>SELECT 列表的一项去掉别名 (x AS a 或 x a)</summary>
        private static List<Node> WithoutAlias(List<Node> item)
        {
            int n = item.Count;
            if (n < 2 || !IsName(item[n - 1]) || !(item[n - 2].Is("AS") || IsOperandEnd(item[n - 2]))) return item;
            return item.GetRange(0, item[n - 2].Is("AS") ? n - 2 : n - 1);
        }

        /// <summary>结果与参数同类型的函数 (+ 已改写成 tsql_add)</summary>
        private static readonly HashSet<string> SameTypeFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "IFNULL", "COALESCE", "SUM", "MAX", "MIN", "ABS", "ROUND", "tsql_add",
        };

        /// <summary>
        /// 计算列由之算出的来源: CAST 的目标类型, 或取某一列的探查语句 (SELECT 列 FROM ... LIMIT 0)。
        /// 走进 ISNULL/SUM 等的参数、CASE 的结果分支、括号与标量子查询; 其他函数、OVER 与 CASE 的条件不算
        /// </summary>
        public static void Sources(List<Node> e, List<Node> from, List<string> casts, List<List<Node>> probes)
        {
            for (int k = 0; k < e.Count; k++)
            {
                Node x = e[k];
                Node next = k + 1 < e.Count ? e[k + 1] : null;
                if (x.Is("CASE"))
                {
                    List<Node> branch = new List<Node>();
                    bool value = false;
                    for (int depth = 0; k < e.Count; k++)
                    {
                        if (e[k].Is("CASE") && ++depth == 1) continue;
                        if (e[k].Is("END") && --depth == 0) break;
                        if (depth == 1 && (e[k].Is("WHEN") || e[k].Is("THEN") || e[k].Is("ELSE")))
                        {
                            if (value) Sources(branch, from, casts, probes);
                            branch = new List<Node>();
                            value = !e[k].Is("WHEN");
                            continue;
                        }
                        branch.Add(e[k]);
                    }
                    if (value) Sources(branch, from, casts, probes);
                }
                else if (x.Kind == TokKind.Group)
                {
                    List<List<Node>> items = SelectItems(x.Kids, out List<Node> inner);
                    if (items == null) Sources(x.Kids, from, casts, probes);
                    else if (items.Count == 1) Sources(items[0], inner, casts, probes);
                }
                else if (x.Is("COLLATE") || x.Is("OVER") || (IsName(x) && next != null && next.Kind == TokKind.Group))
                {
                    if (x.Is("CAST")) casts.Add(Emit(next.Kids.Skip(next.Kids.FindLastIndex(a => a.Is("AS")) + 1)));
                    else if (SameTypeFunctions.Contains(x.Text)) Sources(next.Kids, from, casts, probes);
                    k++;
                }
                else if (IsName(x) && from != null)
                {
                    int m = k;
                    while (m + 2 < e.Count && e[m + 1].IsSym(".") && IsName(e[m + 2])) m += 2;
                    List<Node> probe = new List<Node> { new Node(TokKind.Word, "SELECT") };
                    probe.AddRange(e.GetRange(k, m - k + 1));
                    probe.AddRange(from);
                    probe.Add(new Node(TokKind.Word, "LIMIT"));
                    probe.Add(new Node(TokKind.Num, "0"));
                    probes.Add(probe);
                    k = m;
                }
            }
        }

        #endregion

        #region 语句改写

        /// <summary>把一条 T-SQL 语句译成 SQLite 的 SQL</summary>
        public static string Translate(List<Node> statement, out string createdTable)
        {
            List<Node> n = Rewrite(statement);
            createdTable = null;
            if (n[0].Is("SELECT"))
            {
                int into = n.FindIndex(x => x.Is("INTO"));
                if (into > 0 && into + 1 < n.Count)
                {
                    // SELECT ... INTO: 表由 TSqlEngine 按各列的类型建好, 这里只留下 SELECT
                    createdTable = n[into + 1].Text;
                    n.RemoveRange(into, 2);
                }
            }
            else if (n[0].Is("UPDATE"))
            {
                return TranslateUpdate(n);
            }
            else if (n[0].Is("DELETE") && n.Count > 1 && !n[1].Is("FROM"))
            {
                if (n.Count > 2 && n[2].Is("FROM"))
                {
                    List<Node> rest = n.GetRange(2, n.Count - 2);
                    Node table = FindTable(rest, n[1], out string alias);
                    return "DELETE FROM " + table.Text + " WHERE rowid IN (SELECT " + alias + ".rowid " + Emit(rest) + ")";
                }
                n.Insert(1, new Node(TokKind.Word, "FROM"));
            }
            else if (n[0].Is("CREATE") && n.Count > 3 && n[1].Is("TABLE") && n[3].Kind == TokKind.Group)
            {
                // SQL Server 默认排序规则不区分大小写
                List<List<Node>> columns = SplitComma(n[3].Kids);
                foreach (List<Node> column in columns)
                {
                    if (column.Count > 1 && IsName(column[0]) && column[1].Kind == TokKind.Word
                        && (column[1].Text.ToUpperInvariant().Contains("CHAR") || column[1].Text.ToUpperInvariant().Contains("TEXT")))
                    {
                        // As with ISNULL, NOCASE folds only ASCII letters, unlike SQL Server's
                        // case-insensitive collations.
                        column.Add(new Node(TokKind.Word, "COLLATE"));
                        column.Add(new Node(TokKind.Word, "NOCASE"));
                    }
                }
                n[3].Kids = columns.SelectMany((c, i) => i == 0 ? c : new[] { new Node(TokKind.Sym, ",") }.Concat(c)).ToList();
            }
            return Emit(n);
        }

        /// <summary>UPDATE A SET A.x = ... FROM T A JOIN ... WHERE ... → SQLite 的 UPDATE ... FROM (子查询)</summary>
        private static string TranslateUpdate(List<Node> n)
        {
            int set = n.FindIndex(x => x.Is("SET"));
            int from = n.FindIndex(set + 1, x => x.Is("FROM"));
            if (set != 2 || from < 0) return Emit(n);

            List<Node> rest = n.GetRange(from, n.Count - from);
            Node table = FindTable(rest, n[1], out string alias);
            List<string> assigns = new List<string>();
            List<string> values = new List<string>();
            foreach (List<Node> item in SplitComma(n.GetRange(set + 1, from - set - 1)))
            {
                int eq = item.FindIndex(x => x.IsSym("="));
                assigns.Add(item[eq - 1].Text + " = __u.__v" + assigns.Count);
                values.Add(Emit(item.GetRange(eq + 1, item.Count - eq - 1)) + " AS __v" + values.Count);
            }
            return "UPDATE " + table.Text + " AS __t SET " + string.Join(", ", assigns)
                + " FROM (SELECT " + alias + ".rowid AS __rid, " + string.Join(", ", values) + " " + Emit(rest)
                + ") AS __u WHERE __t.rowid = __u.__rid";
        }

        /// <summary>在 FROM 子句里找出 UPDATE/DELETE 的目标 (别名或表名), 返回表与用来取 rowid 的名字</summary>
        private static Node FindTable(List<Node> from, Node target, out string alias)
        {
            for (int k = 0; k + 1 < from.Count; k++)
            {
                if (!(from[k].Is("FROM") || from[k].Is("JOIN") || from[k].IsSym(",")) || !IsName(from[k + 1])) continue;
                Node table = from[k + 1];
                int a = k + 2;
                if (a < from.Count && from[a].Is("AS")) a++;
                string name = a < from.Count && IsName(from[a]) ? from[a].Text : null;
                if (SameName(name, target.Text) || SameName(table.Text, target.Text))
                {
                    alias = name ?? table.Text;
                    return table;
                }
            }
            throw new InvalidOperationException("Invalid object name '" + target.Text + "'.");
        }

        public static bool SameName(string a, string b)
        {
            return a != null && b != null && string.Equals(a.Trim('"'), b.Trim('"'), StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }
}

// Part of a stand-in for SQL Server, used because no SQL Server can run on this machine.
// Translates T-SQL queries and expressions into SQLite SQL, inferring the T-SQL type of every result.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>A translated expression: SQLite text and its T-SQL type.</summary>
    struct Tx
    {
        public string Sql; public SqlType Type;
        public Tx(string sql, SqlType type) { Sql = sql; Type = type; }
    }

    /// <summary>Something in a FROM clause that column references can name.</summary>
    sealed class Source
    {
        public string Alias;                  // how T-SQL names it
        public string SqlAlias;               // how the SQLite text names it
        public ObjectName Name;               // the table name, for schema.table.column references
        public List<(string Name, SqlType Type)> Columns;   // null when unknown
        public Dictionary<string, string> ColumnSql;        // overrides for columns that SQLite names differently
        public TableInfo Table;

        public string Sql(string col)
        {
            if (ColumnSql != null && ColumnSql.TryGetValue(col, out var s)) return s;
            return SqlAlias + "." + SqlServerStandIn.Sql.Q(col);
        }
    }

    sealed class Scope
    {
        public readonly List<Source> Sources = new List<Source>();
        public Scope Parent;
        public List<SelectItem> SelectItems;   // ORDER BY may name select aliases
        public Scope(Scope parent) { Parent = parent; }
    }

    sealed class CteInfo { public string SqlName; public List<(string Name, SqlType Type)> Columns; }

    sealed class Translator
    {
        readonly Session session;
        public readonly Dictionary<string, object> Params = new Dictionary<string, object>();
        readonly Dictionary<string, CteInfo> ctes = new Dictionary<string, CteInfo>(StringComparer.OrdinalIgnoreCase);
        public Database Db;                       // database that one- and two-part names resolve in
        public Dictionary<string, Tx> Substitutions;   // inline function parameters
        public List<TableInfo> Materialized = new List<TableInfo>();   // tables filled while translating (table-valued functions)
        int pn, an;

        public Translator(Session s) { session = s; Db = s.Db; }

        public string Prefix = "@p";

        public string Param(object storage)
        {
            string n = Prefix + pn++;
            Params[n] = storage;
            return n;
        }

        string NewAlias() => "__a" + an++;

        // ================= statements =================
        public string CteClause(List<Cte> with)
        {
            if (with == null || with.Count == 0) return "";
            var sb = new StringBuilder("WITH RECURSIVE ");
            bool first = true;
            foreach (var c in with)
            {
                var info = new CteInfo { SqlName = "__cte_" + c.Name };
                ctes[c.Name] = info;
                string body = Select(c.Query, null, out var cols, c.Columns);
                info.Columns = cols.Select(x => (x.Name, x.Type)).ToList();
                if (!first) sb.Append(", ");
                first = false;
                sb.Append(Sql.Q(info.SqlName)).Append(" AS (").Append(body).Append(")");
            }
            return sb.Append(" ").ToString();
        }

        /// <summary>A whole SELECT statement (with CTEs, ORDER BY and paging).</summary>
        public string Select(SelectStmt s, Scope outer, out List<ResultColumn> cols, List<string> names = null, bool withCtes = true)
        {
            string with = withCtes ? CteClause(s.With) : "";
            var sb = new StringBuilder(with);
            Scope orderScope;
            sb.Append(QueryExpr(s.Query, outer, out cols, names, out orderScope, s));
            if (s.OrderBy.Count > 0)
            {
                sb.Append(" ORDER BY ");
                var outCols = cols;
                sb.Append(string.Join(", ", s.OrderBy.Select(o => OrderTerm(o, orderScope, outCols, s.Query is SetOpQuery))));
            }
            var top = (s.Query as QuerySpec)?.Top;
            if (s.Fetch != null || s.Offset != null)
                sb.Append(" LIMIT ").Append(s.Fetch != null ? Expr(s.Fetch, outer).Sql : "-1").Append(" OFFSET ").Append(Expr(s.Offset, outer).Sql);
            else if (top != null && !((QuerySpec)s.Query).TopPercent)
                sb.Append(" LIMIT ").Append(Expr(top, outer).Sql);
            return sb.ToString();
        }

        string OrderTerm(OrderItem o, Scope scope, List<ResultColumn> cols, bool setOp)
        {
            string sql;
            if (o.Expr is Literal lit && lit.Value is int ordinal) sql = ordinal.ToString();
            else if (o.Expr is ColumnRef cr && cr.Parts.Count == 1 && cols.Any(c => c.Name.Equals(cr.Column, StringComparison.OrdinalIgnoreCase))
                     && (setOp || scope == null || !ColumnExists(cr.Column, scope)))
                sql = Sql.Q(cols.First(c => c.Name.Equals(cr.Column, StringComparison.OrdinalIgnoreCase)).Name);
            else
            {
                var t = Expr(o.Expr, scope);
                sql = t.Sql + (t.Type.IsString ? " COLLATE NOCASE" : "");
            }
            return sql + (o.Desc ? " DESC" : "");
        }

        bool ColumnExists(string name, Scope scope) =>
            scope.Sources.Any(src => src.Columns != null && src.Columns.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)));

        string QueryExpr(QueryExpr q, Scope outer, out List<ResultColumn> cols, List<string> names, out Scope scope, SelectStmt owner)
        {
            if (q is QuerySpec spec) return QuerySpec(spec, outer, out cols, names, out scope, owner);
            var so = (SetOpQuery)q;
            string l = QueryExpr(so.Left, outer, out cols, names, out scope, owner);
            string r = QueryExpr(so.Right, outer, out var rcols, null, out _, owner);
            for (int i = 0; i < cols.Count && i < rcols.Count; i++) cols[i].Type = SqlType.Higher(cols[i].Type, rcols[i].Type);
            string op = so.Op == "UNION" ? (so.All ? "UNION ALL" : "UNION") : so.Op;
            scope = null;
            return l + " " + op + " " + (so.Right is SetOpQuery ? "SELECT * FROM (" + r + ")" : r);
        }

        string QuerySpec(QuerySpec q, Scope outer, out List<ResultColumn> cols, List<string> names, out Scope scope, SelectStmt owner)
        {
            scope = new Scope(outer) { SelectItems = q.Items };
            var sb = new StringBuilder("SELECT ");
            if (q.Distinct) sb.Append("DISTINCT ");
            string from = q.From.Count > 0 ? From(q.From, scope) : null;
            cols = new List<ResultColumn>();
            var items = new List<string>();
            foreach (var it in q.Items)
            {
                if (it.Expr is Star star)
                {
                    var srcs = star.Qualifier == null ? scope.Sources : scope.Sources.Where(src => Matches(src, star.Qualifier)).ToList();
                    if (srcs.Count == 0 && star.Qualifier != null) throw new TsqlException(4104, 16, 1, $"The multi-part identifier \"{string.Join(".", star.Qualifier)}\" could not be bound.");
                    foreach (var src in srcs)
                    {
                        if (src.Columns == null) throw new TsqlException(8156, 16, 1, "The stand-in cannot expand * over a source whose columns it does not know.");
                        foreach (var c in src.Columns)
                        {
                            string name = names != null && cols.Count < names.Count ? names[cols.Count] : c.Name;
                            items.Add(src.Sql(c.Name) + " AS " + Sql.Q(name));
                            cols.Add(new ResultColumn(name, c.Type));
                        }
                    }
                    continue;
                }
                var t = Expr(it.Expr, scope);
                string n = names != null && cols.Count < names.Count ? names[cols.Count]
                    : it.Alias ?? it.AssignVar ?? (it.Expr is ColumnRef cr ? ColumnName(cr, scope) : "");
                // SELECT DISTINCT compares strings as SQL Server's case-insensitive collation does.
                items.Add(t.Sql + (q.Distinct && t.Type.IsString ? " COLLATE NOCASE" : "") + " AS " + Sql.Q(n == "" ? "__c" + cols.Count : n));
                cols.Add(new ResultColumn(n, t.Type));
            }
            sb.Append(string.Join(", ", items));
            if (from != null) sb.Append(" FROM ").Append(from);
            if (q.Where != null) sb.Append(" WHERE ").Append(Cond(q.Where, scope));
            var sc = scope;
            if (q.GroupBy.Count > 0) sb.Append(" GROUP BY ").Append(string.Join(", ", q.GroupBy.Select(g => { var t = Expr(g, sc); return t.Sql + (t.Type.IsString ? " COLLATE NOCASE" : ""); })));
            if (q.Having != null) sb.Append(" HAVING ").Append(Cond(q.Having, scope));
            if (q.Top != null && owner != null && owner.Query != q)
                sb.Append(" LIMIT ").Append(Expr(q.Top, outer).Sql);
            return sb.ToString();
        }

        string ColumnName(ColumnRef cr, Scope scope)
        {
            var src = FindSource(cr, scope, out _);
            if (src?.Columns != null)
            {
                var c = src.Columns.FirstOrDefault(x => x.Name.Equals(cr.Column, StringComparison.OrdinalIgnoreCase));
                if (c.Name != null) return c.Name;
            }
            return cr.Column;
        }

        // ================= FROM =================
        public string From(List<TableSource> list, Scope scope) => string.Join(", ", list.Select(t => Source(t, scope)));

        string Source(TableSource ts, Scope scope)
        {
            switch (ts)
            {
                case JoinSource j:
                {
                    string l = Source(j.Left, scope);
                    string r = Source(j.Right, scope);
                    switch (j.Kind)
                    {
                        case "CROSS": return l + " CROSS JOIN " + r;
                        case "CROSSAPPLY": return l + " JOIN " + r + " ON 1";
                        case "OUTERAPPLY": return l + " LEFT JOIN " + r + " ON 1";
                        default: return l + " " + (j.Kind == "INNER" ? "JOIN" : j.Kind + " JOIN") + " " + r + " ON " + Cond(j.On, scope);
                    }
                }
                case TableRef tr: return TableSourceSql(tr, scope);
                case DerivedTable d:
                {
                    string body = Select(d.Query, scope.Parent, out var cols, d.ColumnAliases);
                    var src = new Source { Alias = d.Alias, SqlAlias = Sql.Q(d.Alias ?? NewAlias()), Columns = cols.Select(c => (c.Name, c.Type)).ToList() };
                    scope.Sources.Add(src);
                    return "(" + body + ") AS " + src.SqlAlias;
                }
                case ValuesTable v:
                {
                    var rows = v.Rows.Select(r => r.Select(e => Expr(e, scope)).ToList()).ToList();
                    var names = v.ColumnAliases ?? Enumerable.Range(1, rows[0].Count).Select(i => "column" + i).ToList();
                    var cols = new List<(string, SqlType)>();
                    for (int i = 0; i < names.Count; i++) cols.Add((names[i], rows.Select(r => r[i].Type).Aggregate(SqlType.Higher)));
                    string body = "SELECT " + string.Join(", ", names.Select((n, i) => "column" + (i + 1) + " AS " + Sql.Q(n))) +
                        " FROM (VALUES " + string.Join(", ", rows.Select(r => "(" + string.Join(", ", r.Select(x => x.Sql)) + ")")) + ")";
                    var src = new Source { Alias = v.Alias, SqlAlias = Sql.Q(v.Alias), Columns = cols };
                    scope.Sources.Add(src);
                    return "(" + body + ") AS " + src.SqlAlias;
                }
                case NodesTable n:
                {
                    var x = Expr(n.Xml, scope);
                    var src = new Source { Alias = n.Alias, SqlAlias = Sql.Q(n.Alias), Columns = new List<(string, SqlType)> { (n.ColumnName, SqlType.Xml) } };
                    src.ColumnSql = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [n.ColumnName] = src.SqlAlias + ".\"value\"" };
                    scope.Sources.Add(src);
                    return "json_each(t('xmlnodes', " + x.Sql + ", " + Sql.Lit(n.XPath) + ")) AS " + src.SqlAlias;
                }
                case FuncTable f: return FunctionSource(f, scope);
            }
            throw new TsqlException(102, 15, 1, "Unsupported table source.");
        }

        static bool Matches(Source src, List<string> qualifier)
        {
            string last = qualifier[qualifier.Count - 1];
            if (src.Alias != null && src.Alias.Equals(last, StringComparison.OrdinalIgnoreCase))
            {
                if (qualifier.Count >= 2 && src.Name != null && src.Name.Schema != null && qualifier[qualifier.Count - 2] != null
                    && !src.Name.Schema.Equals(qualifier[qualifier.Count - 2], StringComparison.OrdinalIgnoreCase) && src.Alias.Equals(src.Name.Name, StringComparison.OrdinalIgnoreCase))
                    return false;
                return true;
            }
            return false;
        }

        string TableSourceSql(TableRef tr, Scope scope)
        {
            var n = tr.Name;
            string alias = tr.Alias ?? n.Name;
            if (n.Schema == null && n.Database == null && ctes.TryGetValue(n.Name, out var cte))
            {
                var src = new Source { Alias = alias, SqlAlias = Sql.Q(alias), Columns = cte.Columns, Name = n };
                scope.Sources.Add(src);
                return Sql.Q(cte.SqlName) + " AS " + src.SqlAlias;
            }
            var resolved = ResolveTable(n);
            if (resolved.Table != null)
            {
                var t = resolved.Table;
                var src = new Source { Alias = alias, SqlAlias = Sql.Q(alias), Table = t, Name = n, Columns = t.Columns.Select(c => (c.Name, c.Type)).ToList() };
                scope.Sources.Add(src);
                return t.Quoted + " AS " + src.SqlAlias;
            }
            if (resolved.View != null)
            {
                var saved = Db;
                Db = resolved.ViewDb;
                string body;
                List<ResultColumn> cols;
                try { body = Select(resolved.View.InlineQuery, null, out cols, resolved.View.ViewColumns); }
                finally { Db = saved; }
                var src = new Source { Alias = alias, SqlAlias = Sql.Q(alias), Name = n, Columns = cols.Select(c => (c.Name, c.Type)).ToList() };
                scope.Sources.Add(src);
                return "(" + body + ") AS " + src.SqlAlias;
            }
            var sys = resolved.SysView;
            var s2 = new Source { Alias = alias, SqlAlias = Sql.Q(alias), Name = n, Columns = sys.Columns };
            scope.Sources.Add(s2);
            return "(" + sys.Sql + ") AS " + s2.SqlAlias;
        }

        public sealed class Resolved { public TableInfo Table; public CreateRoutineStmt View; public Database ViewDb; public SysView.Instance SysView; public Database Db; public DbObject Object; }

        /// <summary>Finds what a table name in a query stands for: a table, a view or a catalog view.</summary>
        public Resolved ResolveTable(ObjectName n, bool tablesOnly = false)
        {
            if (n.Name.StartsWith("#") || n.Name.StartsWith("@"))
            {
                var t = session.FindTempTable(n.Name);
                if (t == null)
                {
                    if (n.Name.StartsWith("@")) throw new TsqlException(1087, 16, 1, $"Must declare the table variable \"{n.Name}\".");
                    throw new TsqlException(208, 16, 0, $"Invalid object name '{n.Name}'.");
                }
                return new Resolved { Table = t };
            }
            var db = n.Database != null ? session.Server.GetDatabase(n.Database) : Db;
            if (db == null) throw new TsqlException(208, 16, 1, $"Invalid object name '{n}'.");
            session.Attach(db);
            var o = db.Resolve(n, x => x.Type == "U" || x.Type == "V");
            if (o != null && o.Type == "U") return new Resolved { Table = o.Table, Db = db, Object = o };
            if (o != null && !tablesOnly)
            {
                var v = session.Routine(db, o);
                return new Resolved { View = v, ViewDb = db, Db = db, Object = o };
            }
            if (!tablesOnly)
            {
                var sys = SysView.Find(n, db, session);
                if (sys != null) return new Resolved { SysView = sys, Db = db };
            }
            throw new TsqlException(208, 16, 1, $"Invalid object name '{n}'.");
        }

        string FunctionSource(FuncTable f, Scope scope)
        {
            var call = f.Call;
            string alias = f.Alias ?? call.Name.Name;
            if (call.Name.Schema == null && call.Name.Name.Equals("STRING_SPLIT", StringComparison.OrdinalIgnoreCase))
            {
                var a = Expr(call.Args[0], scope); var sep = Expr(call.Args[1], scope);
                var src = new Source { Alias = alias, SqlAlias = Sql.Q(alias), Columns = new List<(string, SqlType)> { ("value", SqlType.NVarChar(4000)) } };
                scope.Sources.Add(src);
                return "json_each(t('split', " + a.Sql + ", " + sep.Sql + ")) AS " + src.SqlAlias;
            }
            var db = call.Name.Database != null ? session.Server.GetDatabase(call.Name.Database) : Db;
            var o = db?.Resolve(call.Name, x => x.Type == "IF" || x.Type == "TF");
            if (o == null) throw new TsqlException(208, 16, 1, $"Invalid object name '{call.Name}'.");
            var fn = session.Routine(db, o);
            var args = call.Args.Select(e => Expr(e, scope)).ToList();
            if (o.Type == "IF")
            {
                var sub = new Translator(session) { Db = db, Prefix = Prefix + "f", Substitutions = new Dictionary<string, Tx>(StringComparer.OrdinalIgnoreCase) };
                sub.an = an + 1000;
                for (int i = 0; i < fn.Params.Count; i++)
                    sub.Substitutions[fn.Params[i].Name] = i < args.Count ? args[i] : fn.Params[i].Default != null ? Expr(fn.Params[i].Default, scope) : new Tx("NULL", fn.Params[i].Type);
                string body = sub.Select(fn.InlineQuery, null, out var cols);
                foreach (var kv in sub.Params) Params[kv.Key] = kv.Value;
                an = sub.an;
                var src = new Source { Alias = alias, SqlAlias = Sql.Q(alias), Columns = cols.Select(c => (c.Name, c.Type)).ToList() };
                scope.Sources.Add(src);
                return "(" + body + ") AS " + src.SqlAlias;
            }
            // a multi-statement function runs now, with its arguments' current values, into a table of its own
            var values = args.Select(a => session.EvalTx(a, Params)).ToList();
            var table = session.RunTableFunction(db, o, fn, values);
            Materialized.Add(table);
            var s2 = new Source { Alias = alias, SqlAlias = Sql.Q(alias), Table = table, Columns = table.Columns.Select(c => (c.Name, c.Type)).ToList() };
            scope.Sources.Add(s2);
            return table.Quoted + " AS " + s2.SqlAlias;
        }

        // ================= expressions =================
        public string Cond(Expr e, Scope scope) => Expr(e, scope).Sql;

        Source FindSource(ColumnRef c, Scope scope, out bool outer)
        {
            outer = false;
            for (var s = scope; s != null; s = s.Parent, outer = true)
            {
                if (c.Parts.Count == 1)
                {
                    var hits = s.Sources.Where(src => src.Columns != null && src.Columns.Any(x => x.Name.Equals(c.Column, StringComparison.OrdinalIgnoreCase))).ToList();
                    if (hits.Count == 1) return hits[0];
                    if (hits.Count > 1) throw new TsqlException(209, 16, 1, $"Ambiguous column name '{c.Column}'.") { Line = c.Line };
                }
                else
                {
                    var q = c.Parts.Take(c.Parts.Count - 1).ToList();
                    var hit = s.Sources.FirstOrDefault(src => Matches(src, q));
                    if (hit != null) return hit;
                }
            }
            return null;
        }

        Tx Column(ColumnRef c, Scope scope)
        {
            var src = FindSource(c, scope, out _);
            if (src != null)
            {
                if (src.Columns != null)
                {
                    var col = src.Columns.FirstOrDefault(x => x.Name.Equals(c.Column, StringComparison.OrdinalIgnoreCase));
                    if (col.Name == null)
                        throw new TsqlException(207, 16, 1, $"Invalid column name '{c.Column}'.") { Line = c.Line };
                    return new Tx(src.Sql(col.Name), col.Type);
                }
                return new Tx(src.Sql(c.Column), SqlType.Null);
            }
            if (c.Parts.Count == 1)
            {
                for (var s = scope; s != null; s = s.Parent)
                    if (s.SelectItems != null && s.SelectItems.Any(i => c.Column.Equals(i.Alias, StringComparison.OrdinalIgnoreCase)))
                        return new Tx(Sql.Q(c.Column), SqlType.Null);
                if (scope != null && scope.Sources.Any(x => x.Columns == null)) return new Tx(Sql.Q(c.Column), SqlType.Null);
                throw new TsqlException(207, 16, 1, $"Invalid column name '{c.Column}'.") { Line = c.Line };
            }
            throw new TsqlException(4104, 16, 1, $"The multi-part identifier \"{string.Join(".", c.Parts)}\" could not be bound.") { Line = c.Line };
        }

        public Tx Expr(Expr e, Scope scope)
        {
            switch (e)
            {
                case Literal l: return LiteralSql(l);
                case VarRef v:
                {
                    if (Substitutions != null && Substitutions.TryGetValue(v.Name, out var sub)) return sub;
                    var var = session.GetVar(v.Name);
                    return new Tx(Param(Values.ToStorage(var.Value)), var.Type);
                }
                case GlobalVar g: return GlobalSql(g);
                case ColumnRef c: return Column(c, scope);
                case Unary u:
                {
                    var o = Expr(u.Operand, scope);
                    if (u.Op == "NOT") return new Tx("(NOT " + o.Sql + ")", SqlType.Bit);
                    if (u.Op == "~") return new Tx("(~" + o.Sql + ")", o.Type);
                    return new Tx("(-" + o.Sql + ")", o.Type);
                }
                case Binary b: return BinarySql(b, scope);
                case IsNullExpr n: return new Tx("(" + Expr(n.Operand, scope).Sql + (n.Not ? " IS NOT NULL)" : " IS NULL)"), SqlType.Bit);
                case LikeExpr l:
                {
                    var a = Expr(l.Operand, scope); var p = Expr(l.Pattern, scope);
                    string esc = l.Escape != null ? Expr(l.Escape, scope).Sql : "NULL";
                    return new Tx("(" + (l.Not ? "NOT " : "") + "t('like', " + a.Sql + ", " + p.Sql + ", " + esc + "))", SqlType.Bit);
                }
                case BetweenExpr b:
                {
                    var a = Expr(b.Operand, scope);
                    var lo = Coerce(Expr(b.Low, scope), a.Type); var hi = Coerce(Expr(b.High, scope), a.Type);
                    string col = a.Type.IsString ? " COLLATE NOCASE" : "";
                    return new Tx("(" + a.Sql + col + (b.Not ? " NOT" : "") + " BETWEEN " + lo.Sql + " AND " + hi.Sql + ")", SqlType.Bit);
                }
                case InExpr i:
                {
                    var a = Expr(i.Operand, scope);
                    string col = a.Type.IsString ? " COLLATE NOCASE" : "";
                    string list = i.Query != null ? SubSelect(i.Query, scope, out _) : string.Join(", ", i.List.Select(x => Coerce(Expr(x, scope), a.Type).Sql));
                    return new Tx("(" + a.Sql + col + (i.Not ? " NOT IN (" : " IN (") + list + "))", SqlType.Bit);
                }
                case ExistsExpr x: return new Tx("EXISTS (" + SubSelect(x.Query, scope, out _) + ")", SqlType.Bit);
                case SubqueryExpr s:
                {
                    string sql = SubSelect(s.Query, scope, out var cols);
                    return new Tx("(" + sql + ")", cols.Count > 0 ? cols[0].Type : SqlType.Null);
                }
                case CaseExpr c: return CaseSql(c, scope);
                case CastExpr c:
                {
                    var o = Expr(c.Operand, scope);
                    string style = c.Style != null ? Expr(c.Style, scope).Sql : "0";
                    return new Tx($"t('cast', {o.Sql}, {Sql.Lit(o.Type.ToString())}, {Sql.Lit(c.Type.ToString())}, {style}, {(c.Try ? 1 : 0)})", c.Type);
                }
                case FuncCall f: return FunctionSql(f, scope);
                case MethodCall m: return MethodSql(m, scope);
                case Star _: throw new TsqlException(102, 15, 1, "Incorrect syntax near '*'.");
            }
            throw new TsqlException(102, 15, 1, "Unsupported expression.");
        }

        string SubSelect(SelectStmt s, Scope scope, out List<ResultColumn> cols)
        {
            return Select(s, scope, out cols);
        }

        Tx LiteralSql(Literal l)
        {
            switch (l.Value)
            {
                case null: return new Tx("NULL", SqlType.Null);
                case string s: return new Tx(Sql.Lit(s), l.Type);
                case byte[] b: return new Tx("X'" + BitConverter.ToString(b).Replace("-", "") + "'", l.Type);
                case int i: return new Tx(i.ToString(CultureInfo.InvariantCulture), l.Type);
                case decimal d: return new Tx(d.ToString(CultureInfo.InvariantCulture), l.Type);
                case double d: return new Tx(d.ToString("R", CultureInfo.InvariantCulture), l.Type);
                default: return new Tx(Param(Values.ToStorage(l.Value)), l.Type ?? SqlType.OfValue(l.Value));
            }
        }

        /// <summary>Converts a value to the type it is compared with, where SQLite's storage forms would differ.</summary>
        Tx Coerce(Tx v, SqlType target)
        {
            if (target == null || v.Type == null) return v;
            bool needs = (target.IsDateTime && !v.Type.IsDateTime && v.Type.Kind != TypeKind.Null)
                || (target.Kind == TypeKind.UniqueIdentifier && v.Type.IsString)
                || (target.Kind == TypeKind.Bit && v.Type.IsString);
            if (!needs) return v;
            return new Tx($"t('cast', {v.Sql}, {Sql.Lit(v.Type.ToString())}, {Sql.Lit(target.ToString())}, 0, 0)", target);
        }

        Tx BinarySql(Binary b, Scope scope)
        {
            if (b.Op == "AND" || b.Op == "OR")
                return new Tx("(" + Expr(b.Left, scope).Sql + " " + b.Op + " " + Expr(b.Right, scope).Sql + ")", SqlType.Bit);
            var l = Expr(b.Left, scope);
            var r = Expr(b.Right, scope);
            switch (b.Op)
            {
                case "=": case "<>": case "<": case ">": case "<=": case ">=":
                {
                    l = Coerce(l, r.Type); r = Coerce(r, l.Type);
                    string col = l.Type.IsString || r.Type.IsString ? " COLLATE NOCASE" : "";
                    return new Tx("(" + l.Sql + " " + b.Op + " " + r.Sql + col + ")", SqlType.Bit);
                }
                case "+":
                    if (l.Type.IsString && (r.Type.IsString || r.Type.Kind == TypeKind.Null) || r.Type.IsString && l.Type.Kind == TypeKind.Null)
                        return new Tx("(" + l.Sql + " || " + r.Sql + ")", SqlType.Higher(l.Type, r.Type).IsMax ? SqlType.Higher(l.Type, r.Type) : new SqlType(SqlType.Higher(l.Type, r.Type).Kind, Math.Min(8000, Math.Max(1, l.Type.Length) + Math.Max(1, r.Type.Length))));
                    if (l.Type.IsDateTime || r.Type.IsDateTime)
                    {
                        var (d, n) = l.Type.IsDateTime ? (l, r) : (r, l);
                        return new Tx($"t('dateadd', 'day', {n.Sql}, {d.Sql}, {Sql.Lit(d.Type.ToString())})", d.Type);
                    }
                    return new Tx("(" + l.Sql + " + " + r.Sql + ")", Arith(l.Type, r.Type));
                case "-":
                    if (l.Type.IsDateTime && !r.Type.IsDateTime)
                        return new Tx($"t('dateadd', 'day', -({r.Sql}), {l.Sql}, {Sql.Lit(l.Type.ToString())})", l.Type);
                    return new Tx("(" + l.Sql + " - " + r.Sql + ")", Arith(l.Type, r.Type));
                case "*": return new Tx("(" + l.Sql + " * " + r.Sql + ")", Arith(l.Type, r.Type));
                case "/":
                {
                    var t = Arith(l.Type, r.Type);
                    if (t.IsInteger) return new Tx("t('idiv', " + l.Sql + ", " + r.Sql + ")", t);
                    return new Tx("t('div', " + l.Sql + ", " + r.Sql + ")", t);
                }
                case "%": return new Tx("(" + l.Sql + " % " + r.Sql + ")", Arith(l.Type, r.Type));
                case "&": return new Tx("(" + l.Sql + " & " + r.Sql + ")", Arith(l.Type, r.Type));
                case "|": return new Tx("(" + l.Sql + " | " + r.Sql + ")", Arith(l.Type, r.Type));
                case "^": return new Tx("((" + l.Sql + " | " + r.Sql + ") - (" + l.Sql + " & " + r.Sql + "))", Arith(l.Type, r.Type));
            }
            throw new TsqlException(102, 15, 1, $"Incorrect syntax near '{b.Op}'.");
        }

        static SqlType Arith(SqlType a, SqlType b)
        {
            var t = SqlType.Higher(a, b);
            if (t.Kind == TypeKind.Bit) return SqlType.Int;
            if (t.IsString) return SqlType.Higher(a.IsString ? SqlType.Int : a, b.IsString ? SqlType.Int : b);
            if (t.Kind == TypeKind.Decimal && a.Kind == TypeKind.Decimal && b.Kind == TypeKind.Decimal)
                return new SqlType(TypeKind.Decimal, 0, 38, Math.Max(a.Scale, b.Scale));
            return t;
        }

        Tx CaseSql(CaseExpr c, Scope scope)
        {
            var sb = new StringBuilder("CASE");
            SqlType type = SqlType.Null;
            Tx operand = default;
            if (c.Operand != null) { operand = Expr(c.Operand, scope); sb.Append(" ").Append(operand.Sql); if (operand.Type.IsString) sb.Append(" COLLATE NOCASE"); }
            foreach (var (w, th) in c.Whens)
            {
                var wt = c.Operand != null ? Coerce(Expr(w, scope), operand.Type) : Expr(w, scope);
                var tt = Expr(th, scope);
                type = SqlType.Higher(type, tt.Type);
                sb.Append(" WHEN ").Append(wt.Sql).Append(" THEN ").Append(tt.Sql);
            }
            if (c.Else != null) { var et = Expr(c.Else, scope); type = SqlType.Higher(type, et.Type); sb.Append(" ELSE ").Append(et.Sql); }
            sb.Append(" END");
            if (type.IsString && !type.IsMax) type = new SqlType(type.Kind, Math.Max(type.Length, 1));
            return new Tx(sb.ToString(), type);
        }

        Tx GlobalSql(GlobalVar g)
        {
            var (v, t) = session.GlobalVariable(g.Name);
            return new Tx(Param(Values.ToStorage(v)), t);
        }

        Tx MethodSql(MethodCall m, Scope scope)
        {
            var target = Expr(m.Target, scope);
            var args = m.Args.Select(a => Expr(a, scope)).ToList();
            switch (m.Method)
            {
                case "value":
                {
                    var typeText = m.Args[1] is Literal lit ? (string)lit.Value : throw new TsqlException(8172, 16, 1, "The argument 2 of the XML data type method \"value\" must be a string literal.");
                    var type = new Parser(typeText).ParseTypeOnly();
                    return new Tx($"t('xmlvalue', {target.Sql}, {args[0].Sql}, {Sql.Lit(type.ToString())})", type);
                }
                case "exist": return new Tx($"t('xmlexist', {target.Sql}, {args[0].Sql})", SqlType.Bit);
                case "query": return new Tx($"t('xmlquery', {target.Sql}, {args[0].Sql})", SqlType.Xml);
            }
            throw new TsqlException(4121, 16, 1, $"Cannot find either column \"{m.Method}\" or the user-defined function or aggregate, or the name is ambiguous.");
        }

        // ================= functions =================
        Tx Call(string fn, SqlType type, IEnumerable<Tx> args) =>
            new Tx("t(" + Sql.Lit(fn) + string.Concat(args.Select(a => ", " + a.Sql)) + ")", type);

        Tx FunctionSql(FuncCall f, Scope scope)
        {
            if (f.Name.Schema != null || f.Name.Database != null)
                return UserFunction(f, scope);
            string name = f.Name.Name.ToUpperInvariant();
            if (f.Over != null) return WindowSql(f, name, scope);
            var args = f.Args.Select(a => Expr(a, scope)).ToList();
            Tx A(int i) => args[i];
            SqlType T(int i) => args.Count > i ? args[i].Type : SqlType.Null;
            string dp = f.DatePart != null ? Sql.Lit(f.DatePart) : null;
            switch (name)
            {
                // aggregates
                case "COUNT": return new Tx(f.StarArg ? "count(*)" : "count(" + (f.Distinct ? "DISTINCT " : "") + A(0).Sql + ")", SqlType.Int);
                case "COUNT_BIG": return new Tx(f.StarArg ? "count(*)" : "count(" + (f.Distinct ? "DISTINCT " : "") + A(0).Sql + ")", SqlType.BigInt);
                case "SUM":
                {
                    var t = T(0).Kind == TypeKind.TinyInt || T(0).Kind == TypeKind.SmallInt || T(0).Kind == TypeKind.Bit ? SqlType.Int : T(0).Kind == TypeKind.Decimal ? new SqlType(TypeKind.Decimal, 0, 38, T(0).Scale) : T(0);
                    return new Tx("sum(" + (f.Distinct ? "DISTINCT " : "") + A(0).Sql + ")", t);
                }
                case "AVG":
                    if (T(0).IsInteger) return new Tx("CAST(avg(" + (f.Distinct ? "DISTINCT " : "") + A(0).Sql + ") AS INTEGER)", T(0).Kind == TypeKind.BigInt ? SqlType.BigInt : SqlType.Int);
                    return new Tx("avg(" + (f.Distinct ? "DISTINCT " : "") + A(0).Sql + ")", T(0).Kind == TypeKind.Decimal ? new SqlType(TypeKind.Decimal, 0, 38, 6) : T(0));
                case "MIN": case "MAX":
                    return new Tx(name.ToLowerInvariant() + "(" + A(0).Sql + (T(0).IsString ? " COLLATE NOCASE" : "") + ")", T(0));
                case "CHECKSUM_AGG": case "STDEV": case "VAR":
                    throw new TsqlException(195, 15, 10, $"'{f.Name.Name}' is not a recognized built-in function name.");
                // null handling and logic
                case "ISNULL": return new Tx("ifnull(" + A(0).Sql + ", " + Coerce(A(1), T(0)).Sql + ")", T(0).Kind == TypeKind.Null ? T(1) : T(0));
                case "COALESCE":
                {
                    var t = args.Select(a => a.Type).Aggregate(SqlType.Higher);
                    return new Tx("coalesce(" + string.Join(", ", args.Select(a => Coerce(a, t).Sql)) + ")", t);
                }
                case "NULLIF": return new Tx("nullif(" + A(0).Sql + ", " + Coerce(A(1), T(0)).Sql + ")", T(0));
                case "IIF":
                {
                    var c = Expr(f.Args[0], scope);
                    return new Tx("CASE WHEN " + c.Sql + " THEN " + A(1).Sql + " ELSE " + A(2).Sql + " END", SqlType.Higher(T(1), T(2)));
                }
                // strings
                case "LEN": return Call("len", SqlType.Int, args);
                case "DATALENGTH": return Call("datalength", SqlType.Int, new[] { A(0), new Tx(Sql.Lit(T(0).ToString()), SqlType.Null) });
                case "UPPER": case "LOWER": return new Tx(name.ToLowerInvariant() + "(" + A(0).Sql + ")", StringResult(T(0)));
                case "LTRIM": return new Tx("ltrim(" + A(0).Sql + ", ' ')", StringResult(T(0)));
                case "RTRIM": return new Tx("rtrim(" + A(0).Sql + ", ' ')", StringResult(T(0)));
                case "TRIM": return new Tx("trim(" + A(0).Sql + ", ' ')", StringResult(T(0)));
                case "SUBSTRING": return new Tx("substr(" + A(0).Sql + ", " + A(1).Sql + ", " + A(2).Sql + ")", StringResult(T(0)));
                case "LEFT": case "RIGHT": case "CHARINDEX": case "PATINDEX": case "REPLACE": case "REPLICATE": case "SPACE":
                case "REVERSE": case "STUFF": case "QUOTENAME": case "STR": case "CHAR": case "NCHAR": case "ASCII": case "UNICODE":
                case "CONCAT": case "CONCAT_WS": case "FORMAT":
                {
                    SqlType t;
                    switch (name)
                    {
                        case "CHARINDEX": case "PATINDEX": case "ASCII": case "UNICODE": t = SqlType.Int; break;
                        case "QUOTENAME": t = SqlType.NVarChar(258); break;
                        case "CHAR": t = SqlType.VarChar(1); break;
                        case "NCHAR": t = SqlType.NVarChar(1); break;
                        case "STR": t = SqlType.VarChar(10); break;
                        case "SPACE": t = SqlType.VarChar(8000); break;
                        case "CONCAT": case "CONCAT_WS": t = args.Any(a => a.Type.IsUnicode) ? SqlType.NVarChar(4000) : SqlType.VarChar(8000); break;
                        case "FORMAT": t = SqlType.NVarChar(4000); break;
                        case "REPLACE": case "REPLICATE": case "STUFF": t = T(0).IsMax ? T(0) : T(0).IsUnicode ? SqlType.NVarChar(4000) : SqlType.VarChar(8000); break;
                        default: t = StringResult(T(0)); break;
                    }
                    if (name == "FORMAT") args.Insert(1, new Tx(Sql.Lit(T(0).ToString()), SqlType.Null));
                    if (name == "CONCAT" || name == "CONCAT_WS")
                        args = args.Select(a => a.Type.IsDateTime || a.Type.Kind == TypeKind.Bit || a.Type.Kind == TypeKind.UniqueIdentifier
                            ? new Tx($"t('cast', {a.Sql}, {Sql.Lit(a.Type.ToString())}, 'nvarchar(4000)', 0, 0)", SqlType.NVarChar(4000)) : a).ToList();
                    return Call(name.ToLowerInvariant(), t, args);
                }
                // numbers
                case "ABS": case "SIGN": return new Tx(name.ToLowerInvariant() + "(" + A(0).Sql + ")", T(0));
                case "CEILING": case "FLOOR": case "ROUND": return Call(name.ToLowerInvariant(), T(0).Kind == TypeKind.Decimal ? new SqlType(TypeKind.Decimal, 0, T(0).Precision, name == "ROUND" ? T(0).Scale : (byte)0) : T(0), args);
                case "POWER": return Call("power", T(0).IsInteger ? T(0) : SqlType.Float, args);
                case "SQRT": case "SQUARE": case "LOG": case "LOG10": case "EXP": case "PI": case "RAND": case "SIN": case "COS": case "TAN": case "ATAN":
                    return Call(name.ToLowerInvariant(), SqlType.Float, args);
                case "ISNUMERIC": return Call("isnumeric", SqlType.Int, args);
                case "ISDATE": return Call("isdate", SqlType.Int, args);
                // dates
                case "GETDATE": case "CURRENT_TIMESTAMP": return new Tx(Param(Values.ToStorage(session.Now)), SqlType.DateTime);
                case "GETUTCDATE": return new Tx(Param(Values.ToStorage(session.Now.ToUniversalTime())), SqlType.DateTime);
                case "SYSDATETIME": return new Tx(Param(Values.ToStorage(session.Now)), SqlType.DateTime2);
                case "SYSUTCDATETIME": return new Tx(Param(Values.ToStorage(session.Now.ToUniversalTime())), SqlType.DateTime2);
                case "SYSDATETIMEOFFSET": return new Tx(Param(Values.ToStorage(new DateTimeOffset(session.Now))), SqlType.DateTimeOffset);
                case "DATEADD": return new Tx($"t('dateadd', {dp}, {A(0).Sql}, {A(1).Sql}, {Sql.Lit(T(1).IsDateTime ? T(1).ToString() : "datetime")})", T(1).IsDateTime ? T(1) : SqlType.DateTime);
                case "DATEDIFF": return new Tx($"t('datediff', {dp}, {A(0).Sql}, {A(1).Sql})", SqlType.Int);
                case "DATEDIFF_BIG": return new Tx($"t('datediff', {dp}, {A(0).Sql}, {A(1).Sql})", SqlType.BigInt);
                case "DATEPART": return new Tx($"t('datepart', {dp}, {A(0).Sql})", SqlType.Int);
                case "DATENAME": return new Tx($"t('datename', {dp}, {A(0).Sql})", SqlType.NVarChar(30));
                case "YEAR": case "MONTH": case "DAY": return new Tx($"t('datepart', {Sql.Lit(name.ToLowerInvariant())}, {A(0).Sql})", SqlType.Int);
                case "EOMONTH": return Call("eomonth", SqlType.Date, args);
                case "DATEFROMPARTS": return Call("datefromparts", SqlType.Date, args);
                case "DATETIMEFROMPARTS": return Call("datetimefromparts", SqlType.DateTime, args);
                // identity and ids
                case "NEWID": case "NEWSEQUENTIALID": return Call("newid", SqlType.Guid, args);
                case "SCOPE_IDENTITY": return new Tx(Param(Values.ToStorage(session.Frame.ScopeIdentity)), SqlType.Numeric38);
                case "IDENT_CURRENT": return Call("ident_current", SqlType.Numeric38, args);
                case "ROWCOUNT_BIG": return new Tx(Param((long)session.RowCount), SqlType.BigInt);
                // errors
                case "ERROR_MESSAGE": return new Tx(Param(session.Frame.CaughtError?.Message), SqlType.NVarChar(4000));
                case "ERROR_NUMBER": return new Tx(Param((long?)session.Frame.CaughtError?.Number), SqlType.Int);
                case "ERROR_SEVERITY": return new Tx(Param((long?)session.Frame.CaughtError?.Severity), SqlType.Int);
                case "ERROR_STATE": return new Tx(Param((long?)session.Frame.CaughtError?.State), SqlType.Int);
                case "ERROR_LINE": return new Tx(Param((long?)session.Frame.CaughtError?.Line), SqlType.Int);
                case "ERROR_PROCEDURE": return new Tx(Param(session.Frame.CaughtError?.Procedure), SqlType.SysName);
                case "XACT_STATE": return new Tx(Param((long)(session.TranCount > 0 ? 1 : 0)), SqlType.SmallInt);
                case "$ANY": case "$ALL":
                {
                    var sub = (SubqueryExpr)f.Args[2];
                    string op = (string)((Literal)f.Args[1]).Value;
                    string q = Select(sub.Query, scope, out var cols);
                    string cmp = name == "$ANY" ? $"{A(0).Sql} {op} __x.\"{cols[0].Name}\"" : $"NOT ({A(0).Sql} {op} __x.\"{cols[0].Name}\")";
                    return new Tx(name == "$ANY" ? $"EXISTS (SELECT 1 FROM ({q}) AS __x WHERE {cmp})" : $"NOT EXISTS (SELECT 1 FROM ({q}) AS __x WHERE {cmp})", SqlType.Bit);
                }
                case "$DEFAULT": throw new TsqlException(102, 15, 1, "Incorrect syntax near the keyword 'DEFAULT'.");
            }
            var sys = Builtins.SystemFunctionType(name, args.Select(a => a.Type).ToList());
            if (sys != null) return Call(name.ToLowerInvariant(), sys, args);
            // a scalar function of dbo called without schema is not allowed in T-SQL, but give the clearer error
            throw new TsqlException(195, 15, 10, $"'{f.Name.Name}' is not a recognized built-in function name.") { Line = f.Line };
        }

        static SqlType StringResult(SqlType t) => t.IsString ? t : SqlType.NVarChar(4000);

        Tx UserFunction(FuncCall f, Scope scope)
        {
            var db = f.Name.Database != null ? session.Server.GetDatabase(f.Name.Database) : Db;
            var o = db?.Resolve(f.Name, x => x.Type == "FN");
            if (o == null)
                throw new TsqlException(4121, 16, 1, $"Cannot find either column \"{f.Name.Schema}\" or the user-defined function or aggregate \"{f.Name.Schema}.{f.Name.Name}\", or the name is ambiguous.") { Line = f.Line };
            var fn = session.Routine(db, o);
            var args = f.Args.Select(a => Expr(a, scope)).ToList();
            var all = new List<Tx> { new Tx(db.Id.ToString(), SqlType.Int), new Tx(o.Id.ToString(), SqlType.Int) };
            all.AddRange(args.Select(a => new Tx(Sql.Lit(a.Type.ToString()), SqlType.Null)));
            all.AddRange(args);
            return new Tx("t('udf', " + args.Count + string.Concat(all.Select(a => ", " + a.Sql)) + ")", fn.Returns);
        }

        Tx WindowSql(FuncCall f, string name, Scope scope)
        {
            var args = f.Args.Select(a => Expr(a, scope)).ToList();
            string over = " OVER (";
            if (f.Over.PartitionBy.Count > 0) over += "PARTITION BY " + string.Join(", ", f.Over.PartitionBy.Select(p => Expr(p, scope).Sql)) + " ";
            if (f.Over.OrderBy.Count > 0) over += "ORDER BY " + string.Join(", ", f.Over.OrderBy.Select(o => { var t = Expr(o.Expr, scope); return t.Sql + (t.Type.IsString ? " COLLATE NOCASE" : "") + (o.Desc ? " DESC" : ""); }));
            over += ")";
            switch (name)
            {
                case "ROW_NUMBER": return new Tx("row_number()" + over, SqlType.BigInt);
                case "RANK": return new Tx("rank()" + over, SqlType.BigInt);
                case "DENSE_RANK": return new Tx("dense_rank()" + over, SqlType.BigInt);
                case "NTILE": return new Tx("ntile(" + args[0].Sql + ")" + over, SqlType.BigInt);
                case "COUNT": return new Tx((f.StarArg ? "count(*)" : "count(" + args[0].Sql + ")") + over, SqlType.Int);
                case "SUM": case "MIN": case "MAX": return new Tx(name.ToLowerInvariant() + "(" + args[0].Sql + ")" + over, args[0].Type);
                case "AVG": return new Tx("avg(" + args[0].Sql + ")" + over, args[0].Type);
                case "LAG": case "LEAD": return new Tx(name.ToLowerInvariant() + "(" + string.Join(", ", args.Select(a => a.Sql)) + ")" + over, args[0].Type);
                case "FIRST_VALUE": case "LAST_VALUE": return new Tx(name.ToLowerInvariant() + "(" + args[0].Sql + ")" + over, args[0].Type);
            }
            throw new TsqlException(195, 15, 10, $"'{f.Name.Name}' is not a recognized built-in function name.");
        }
    }
}

// Part of a stand-in for SQL Server, used because no SQL Server can run on this machine.
// SELECT, INSERT, UPDATE, DELETE, MERGE and TRUNCATE, run through SQLite.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    sealed partial class Session
    {
        /// <summary>Result sets of procedures run by INSERT ... EXEC go here instead of to the client.</summary>
        sealed class CaptureOutput : Output
        {
            public readonly List<(IList<ResultColumn> Cols, List<object[]> Rows)> Sets = new List<(IList<ResultColumn>, List<object[]>)>();
            public override void ResultSet(IList<ResultColumn> cols, List<object[]> rows) => Sets.Add((cols, rows));
        }

        // ================= SELECT =================
        static QuerySpec FirstSpec(QueryExpr q) => q is QuerySpec s ? s : FirstSpec(((SetOpQuery)q).Left);

        void Select(SelectStmt sel)
        {
            if (sel.Into != null) { SelectInto(sel); return; }
            var tr = new Translator(this);
            string sql = tr.Select(sel, null, out var cols);
            List<object[]> rows;
            try { rows = Query(sql, tr.Params, out _); }
            finally { DropMaterialized(tr); }
            var spec = FirstSpec(sel.Query);
            if (spec.Items.Any(i => i.AssignVar != null))
            {
                if (spec.Items.Any(i => i.AssignVar == null))
                    throw new TsqlException(141, 15, 1, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
                foreach (var row in rows)
                    for (int i = 0; i < spec.Items.Count; i++)
                        SetVar(spec.Items[i].AssignVar, Values.FromStorage(row[i], cols[i].Type), spec.Items[i].AssignOp);
                RowCount = rows.Count;
                return;
            }
            if (sel.ForXml != null)
            {
                string xml = XmlFunctions.ForXml(sel.ForXml, cols, rows.Select(r => r.Select((v, i) => Values.FromStorage(v, cols[i].Type)).ToArray()).ToList());
                SendRows(new List<ResultColumn> { new ResultColumn("XML_F52E2B61-18A1-11d1-B105-00805F49916B", sel.ForXml.Type ? SqlType.Xml : SqlType.NVarCharMax) },
                    new List<object[]> { new object[] { xml } });
            }
            else SendRows(cols, rows);
            RowCount = rows.Count;
            Out.Done(Frame.InProc, Output.CmdSelect, NoCount ? (long?)null : rows.Count);
        }

        /// <summary>Converts SQLite values to the columns' types and sends the result set.</summary>
        void SendRows(List<ResultColumn> cols, List<object[]> rows)
        {
            var outRows = new List<object[]>(rows.Count);
            foreach (var r in rows)
            {
                var o = new object[cols.Count];
                for (int i = 0; i < cols.Count; i++)
                {
                    var t = cols[i].Type;
                    o[i] = t.IsString && !Values.IsNull(r[i]) ? Values.ToText(r[i], 0) : Values.FromStorage(r[i], t);
                }
                outRows.Add(o);
            }
            for (int i = 0; i < cols.Count; i++)
            {
                var t = cols[i].Type;
                if (t.Kind == TypeKind.Null)
                {
                    var first = outRows.Select(r => r[i]).FirstOrDefault(v => !Values.IsNull(v));
                    t = first == null ? SqlType.Int : SqlType.OfValue(first);
                    if (t.IsString) t = SqlType.NVarChar(4000);
                    if (t.Kind == TypeKind.Int && outRows.Any(r => r[i] is long)) t = SqlType.BigInt;
                    foreach (var r in outRows) r[i] = Values.Convert(r[i], t);
                }
                if (t.IsString && !t.IsMax)
                {
                    int max = outRows.Select(r => r[i] is string s ? s.Length : 0).DefaultIfEmpty(0).Max();
                    if (max > t.Length) t = new SqlType(t.Kind == TypeKind.Char ? TypeKind.VarChar : t.Kind == TypeKind.NChar ? TypeKind.NVarChar : t.Kind, max > (t.IsUnicode ? 4000 : 8000) ? -1 : max);
                    if (t.Length == 0) t = new SqlType(t.Kind, 1);
                }
                cols[i] = new ResultColumn(cols[i].Name, t);
            }
            if (Out.Suppressed) return;
            Out.ResultSet(cols, outRows);
        }

        void SelectInto(SelectStmt sel)
        {
            var target = sel.Into;
            sel.Into = null;
            try
            {
                var tr = new Translator(this);
                string sql = tr.Select(sel, null, out var cols);
                var def = new TableDef();
                foreach (var c in cols)
                    def.Columns.Add(new ColumnDef { Name = c.Name, Type = c.Type.Kind == TypeKind.Null ? SqlType.Int : c.Type });
                CreateTable(new CreateTableStmt { Name = target, Def = def });
                var t = new Translator(this).ResolveTable(target, true).Table;
                int n = RunSql($"INSERT INTO {t.Quoted} ({string.Join(", ", t.Columns.Select(c => Sql.Q(c.Name)))}) {sql}", tr.Params);
                DropMaterialized(tr);
                RowCount = n;
                Out.Done(Frame.InProc, Output.CmdSelect, NoCount ? (long?)null : n);
            }
            finally { sel.Into = target; }
        }

        // ================= helpers =================
        /// <summary>Converts a value to a column's type where SQLite would otherwise keep another form of it.</summary>
        static Tx CastTo(Tx v, SqlType target)
        {
            var s = v.Type;
            if (s == null || s.Kind == TypeKind.Null || target.Kind == TypeKind.Variant) return v;
            bool needs =
                target.IsDateTime ? s.Kind != target.Kind :
                target.Kind == TypeKind.UniqueIdentifier ? s.Kind != TypeKind.UniqueIdentifier :
                target.Kind == TypeKind.Bit ? s.Kind != TypeKind.Bit :
                target.IsInteger ? !s.IsInteger :
                target.IsNumeric ? s.IsString :
                target.IsString ? !s.IsString :
                target.Kind == TypeKind.Xml ? false :
                target.IsBinary ? !s.IsBinary : false;
            if (!needs) return v;
            return new Tx($"t('cast', {v.Sql}, {Sql.Lit(s.ToString())}, {Sql.Lit(target.ToString())}, 0, 0)", target);
        }

        Tx DefaultValue(ColumnInfo c, Translator tr)
        {
            if (c.DefaultText == null) return new Tx("NULL", c.Type);
            var e = new Parser(c.DefaultText).ParseExpr();
            return CastTo(tr.Expr(e, null), c.Type);
        }

        static bool IsDefaultMarker(Expr e) => e is FuncCall f && f.Name.Name == "$DEFAULT";

        /// <summary>OUTPUT items as a RETURNING list: INSERTED.x and DELETED.x name the changed row's columns.</summary>
        string Returning(OutputClause o, TableInfo t, string kind, Translator tr, out List<ResultColumn> cols)
        {
            cols = new List<ResultColumn>();
            if (o == null) return "";
            var scope = new Scope(null);
            var pseudo = new Source { Alias = kind == "DELETE" ? "DELETED" : "INSERTED", SqlAlias = "", Columns = t.Columns.Select(c => (c.Name, c.Type)).ToList(), Table = t };
            pseudo.ColumnSql = t.Columns.ToDictionary(c => c.Name, c => Sql.Q(c.Name), StringComparer.OrdinalIgnoreCase);
            scope.Sources.Add(pseudo);
            var items = new List<string>();
            foreach (var it in o.Items)
            {
                if (it.Expr is Star st)
                {
                    // SQL Server accepts OUTPUT DELETED.* and DELETED.column in an UPDATE and
                    // returns the values the row had before the change, but in this stub either
                    // form raises an error.
                    if (kind == "UPDATE" && st.Qualifier != null && st.Qualifier[0].Equals("DELETED", StringComparison.OrdinalIgnoreCase))
                        throw new TsqlException(8624, 16, 1, "OUTPUT DELETED in UPDATE is not supported by the stand-in.");
                    foreach (var c in t.Columns) { items.Add(Sql.Q(c.Name)); cols.Add(new ResultColumn(c.Name, c.Type)); }
                    continue;
                }
                if (kind == "UPDATE" && it.Expr is ColumnRef cr && cr.Parts.Count == 2 && cr.Parts[0].Equals("DELETED", StringComparison.OrdinalIgnoreCase))
                    throw new TsqlException(8624, 16, 1, "OUTPUT DELETED in UPDATE is not supported by the stand-in.");
                var x = tr.Expr(it.Expr, scope);
                items.Add(x.Sql);
                cols.Add(new ResultColumn(it.Alias ?? (it.Expr as ColumnRef)?.Column ?? "", x.Type));
            }
            return " RETURNING " + string.Join(", ", items);
        }

        /// <summary>Runs a data-changing statement, with its OUTPUT clause sent or stored, and returns the count of rows.</summary>
        int RunChange(string sql, Dictionary<string, object> ps, OutputClause output, List<ResultColumn> outCols)
        {
            if (output == null) return RunSql(sql, ps);
            var rows = Query(sql, ps, out _);
            if (output.Into != null)
            {
                var into = new Translator(this).ResolveTable(output.Into, true).Table;
                var names = output.IntoColumns ?? into.Columns.Where(c => !c.Identity && c.ComputedText == null).Select(c => c.Name).ToList();
                foreach (var r in rows)
                {
                    var p = new Dictionary<string, object>();
                    for (int i = 0; i < names.Count; i++)
                    {
                        var col = into.Column(names[i]) ?? throw new TsqlException(207, 16, 1, $"Invalid column name '{names[i]}'.");
                        p["@o" + i] = Values.ToStorage(Values.Convert(Values.FromStorage(r[i], outCols[i].Type), col.Type));
                    }
                    RunSql($"INSERT INTO {into.Quoted} ({string.Join(", ", names.Select(Sql.Q))}) VALUES ({string.Join(", ", names.Select((n, i) => "@o" + i))})", p);
                }
            }
            else
            {
                SendRows(outCols, rows);
                Out.Done(Frame.InProc, Output.CmdSelect, NoCount ? (long?)null : rows.Count);
            }
            return rows.Count;
        }

        void RecordIdentity(TableInfo t, int count)
        {
            if (t.IdentityColumn == null || count == 0) return;
            var id = (decimal)(long)Scalar("SELECT last_insert_rowid()");
            Frame.ScopeIdentity = id;
            Identity = id;
        }

        TableInfo Target(ObjectName n)
        {
            var r = new Translator(this).ResolveTable(n, false);
            // SQL Server can also change rows through an updatable view, but here any target that
            // does not resolve to a table raises an error.
            if (r.Table == null) throw new TsqlException(8624, 16, 1, $"The stand-in can only change tables; '{n}' is not one.");
            return r.Table;
        }

        // ================= INSERT =================
        void Insert(InsertStmt ins)
        {
            var tr = new Translator(this);
            string with = tr.CteClause(ins.With);
            var t = Target(ins.Target);
            var cols = ins.Columns?.Select(n => t.Column(n) ?? throw new TsqlException(207, 16, 1, $"Invalid column name '{n}'.")).ToList()
                       ?? t.Columns.Where(c => !c.Identity && c.ComputedText == null).ToList();
            var idCol = t.IdentityColumn;
            if (idCol != null && cols.Contains(idCol) && IdentityInsert != t.DbAlias + "." + t.SqliteName)
                throw new TsqlException(544, 16, 1, $"Cannot insert explicit value for identity column in table '{t.Name}' when IDENTITY_INSERT is set to OFF.");
            var missing = t.Columns.Where(c => !cols.Contains(c) && c.DefaultText != null).ToList();
            var allCols = cols.Concat(missing).ToList();
            string head = $"{with}INSERT INTO {t.Quoted} ({string.Join(", ", allCols.Select(c => Sql.Q(c.Name)))}) ";
            string body;
            if (ins.DefaultValues)
            {
                body = missing.Count == 0 ? null : "VALUES (" + string.Join(", ", missing.Select(c => DefaultValue(c, tr).Sql)) + ")";
                if (body == null) head = $"INSERT INTO {t.Quoted} DEFAULT VALUES";
            }
            else if (ins.Values != null)
            {
                var rows = new List<string>();
                foreach (var row in ins.Values)
                {
                    if (row.Count != cols.Count)
                        throw new TsqlException(110, 15, 1, "There are fewer columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.");
                    var parts = row.Select((e, i) => IsDefaultMarker(e) ? DefaultValue(cols[i], tr).Sql : CastTo(tr.Expr(e, null), cols[i].Type).Sql)
                        .Concat(missing.Select(c => DefaultValue(c, tr).Sql));
                    rows.Add("(" + string.Join(", ", parts) + ")");
                }
                body = "VALUES " + string.Join(", ", rows);
            }
            else if (ins.Select != null)
            {
                var names = Enumerable.Range(0, 1000).Select(i => "__c" + i).ToList();
                string q = tr.Select(ins.Select, null, out var qcols, names);
                if (qcols.Count != cols.Count)
                    throw new TsqlException(121, 15, 1, "The select list for the INSERT statement contains more items than the insert list. The number of SELECT values must match the number of INSERT columns.");
                var parts = qcols.Select((c, i) => CastTo(new Tx("__s." + Sql.Q(c.Name), c.Type), cols[i].Type).Sql).Concat(missing.Select(c => DefaultValue(c, tr).Sql));
                body = $"SELECT {string.Join(", ", parts)} FROM ({q}) AS __s WHERE 1";
            }
            else
            {
                // INSERT ... EXEC: run the procedure with its result sets captured
                var capture = new CaptureOutput();
                var saved = Out;
                Out = capture;
                try { ExecProcStatement(ins.Exec); }
                finally { Out = saved; }
                int total = 0;
                foreach (var set in capture.Sets)
                    foreach (var r in set.Rows)
                    {
                        var p = new Dictionary<string, object>();
                        var parts = new List<string>();
                        for (int i = 0; i < cols.Count; i++)
                        {
                            p["@x" + i] = Values.ToStorage(Values.Convert(i < r.Length ? r[i] : null, cols[i].Type));
                            parts.Add("@x" + i);
                        }
                        foreach (var c in missing) parts.Add(DefaultValue(c, tr).Sql);
                        foreach (var kv in tr.Params) p[kv.Key] = kv.Value;
                        total += RunSql(head + "VALUES (" + string.Join(", ", parts) + ")", p);
                    }
                RecordIdentity(t, total);
                RowCount = total;
                Out.Done(Frame.InProc, Output.CmdInsert, NoCount ? (long?)null : total);
                return;
            }
            string ret = Returning(ins.Output, t, "INSERT", tr, out var outCols);
            int n;
            try { n = RunChange(head + body + ret, tr.Params, ins.Output, outCols); }
            finally { DropMaterialized(tr); }
            RecordIdentity(t, n);
            RowCount = n;
            Out.Done(Frame.InProc, Output.CmdInsert, NoCount ? (long?)null : n);
        }

        // ================= UPDATE =================
        void Update(UpdateStmt u)
        {
            var tr = new Translator(this);
            string with = tr.CteClause(u.With);
            var scope = new Scope(null);
            string from = null;
            Source targetSrc = null;
            TableInfo t;
            if (u.From.Count > 0)
            {
                from = tr.From(u.From, scope);
                targetSrc = scope.Sources.FirstOrDefault(s => s.Table != null && s.Alias.Equals(u.Target.Name, StringComparison.OrdinalIgnoreCase) && u.Target.Schema == null)
                            ?? scope.Sources.FirstOrDefault(s => s.Table != null && s.Name != null && s.Name.Name.Equals(u.Target.Name, StringComparison.OrdinalIgnoreCase));
                if (targetSrc == null)
                {
                    t = Target(u.Target);
                    targetSrc = new Source { Alias = u.Target.Name, SqlAlias = Sql.Q(u.Target.Name), Table = t, Name = u.Target, Columns = t.Columns.Select(c => (c.Name, c.Type)).ToList() };
                    scope.Sources.Insert(0, targetSrc);
                    from = t.Quoted + " AS " + targetSrc.SqlAlias + ", " + from;
                }
                t = targetSrc.Table;
            }
            else
            {
                t = Target(u.Target);
                targetSrc = new Source { Alias = u.Target.Name, SqlAlias = Sql.Q(u.Target.Name), Table = t, Name = u.Target, Columns = t.Columns.Select(c => (c.Name, c.Type)).ToList() };
                scope.Sources.Add(targetSrc);
            }
            var sets = new List<(ColumnInfo Col, Tx Value)>();
            var varSets = new List<(string Var, string Op, Tx Value)>();
            foreach (var s in u.Sets)
            {
                Tx v = default;
                ColumnInfo col = null;
                if (s.Column != null)
                {
                    col = t.Column(s.Column.Column) ?? throw new TsqlException(207, 16, 1, $"Invalid column name '{s.Column.Column}'.");
                    if (IsDefaultMarker(s.Value)) v = DefaultValue(col, tr);
                    else
                    {
                        v = tr.Expr(s.Value, scope);
                        if (s.Op != "=" && s.Var == null)
                            v = tr.Expr(new Binary { Op = s.Op.Substring(0, 1), Left = s.Column, Right = s.Value }, scope);
                    }
                    v = CastTo(v, col.Type);
                    sets.Add((col, v));
                }
                if (s.Var != null)
                    varSets.Add((s.Var, s.Op, col != null ? new Tx(Sql.Q(col.Name), col.Type) : tr.Expr(s.Value, scope)));
            }
            string where = u.Where != null ? tr.Cond(u.Where, scope) : null;
            string sql;
            if (from == null)
            {
                sql = $"{with}UPDATE {t.Quoted} AS {targetSrc.SqlAlias} SET {string.Join(", ", sets.Select(s => Sql.Q(s.Col.Name) + " = " + s.Value.Sql))}";
                if (u.Top != null)
                    sql += $" WHERE rowid IN (SELECT rowid FROM {t.Quoted} AS {targetSrc.SqlAlias}{(where != null ? " WHERE " + where : "")} LIMIT {tr.Expr(u.Top, null).Sql})";
                else if (where != null) sql += " WHERE " + where;
            }
            else
            {
                var sb = new StringBuilder($"{with}UPDATE {t.Quoted} AS __t SET ");
                sb.Append(string.Join(", ", sets.Select((s, i) => Sql.Q(s.Col.Name) + " = __s.__v" + i)));
                sb.Append($" FROM (SELECT {targetSrc.SqlAlias}.rowid AS __rid");
                for (int i = 0; i < sets.Count; i++) sb.Append(", ").Append(sets[i].Value.Sql).Append(" AS __v").Append(i);
                sb.Append(" FROM ").Append(from);
                if (where != null) sb.Append(" WHERE ").Append(where);
                if (u.Top != null) sb.Append(" LIMIT ").Append(tr.Expr(u.Top, null).Sql);
                sb.Append(") AS __s WHERE __t.rowid = __s.__rid");
                sql = sb.ToString();
            }
            // SQL Server accepts an UPDATE whose SET list only assigns variables, but here such a
            // statement raises an error.
            if (sets.Count == 0) throw new TsqlException(8624, 16, 1, "The stand-in needs at least one column in an UPDATE's SET list.");
            string ret = Returning(u.Output, t, "UPDATE", tr, out var outCols);
            int n;
            if (varSets.Count > 0)
            {
                string vret = (ret.Length > 0 ? ret + ", " : " RETURNING ") + string.Join(", ", varSets.Select(v => v.Value.Sql));
                var rows = Query(sql + vret, tr.Params, out _);
                foreach (var r in rows)
                    for (int i = 0; i < varSets.Count; i++)
                        SetVar(varSets[i].Var, Values.FromStorage(r[outCols.Count + i], varSets[i].Value.Type), varSets[i].Op);
                n = rows.Count;
                if (u.Output != null) { SendRows(outCols, rows.Select(r => r.Take(outCols.Count).ToArray()).ToList()); Out.Done(Frame.InProc, Output.CmdSelect, n); }
            }
            else
            {
                try { n = RunChange(sql + ret, tr.Params, u.Output, outCols); }
                finally { DropMaterialized(tr); }
            }
            RowCount = n;
            Out.Done(Frame.InProc, Output.CmdUpdate, NoCount ? (long?)null : n);
        }

        // ================= DELETE =================
        void Delete(DeleteStmt d)
        {
            var tr = new Translator(this);
            string with = tr.CteClause(d.With);
            var scope = new Scope(null);
            TableInfo t;
            string sql;
            if (d.From.Count > 0)
            {
                string from = tr.From(d.From, scope);
                var targetSrc = scope.Sources.FirstOrDefault(s => s.Table != null && s.Alias.Equals(d.Target.Name, StringComparison.OrdinalIgnoreCase) && d.Target.Schema == null)
                                ?? scope.Sources.FirstOrDefault(s => s.Table != null && s.Name != null && s.Name.Name.Equals(d.Target.Name, StringComparison.OrdinalIgnoreCase));
                // SQL Server accepts a DELETE whose target is not named in the second FROM clause
                // and treats the target as one more source. Here that case raises an error, unlike
                // the UPDATE path above, which adds the target itself.
                if (targetSrc == null) throw new TsqlException(8624, 16, 1, $"The stand-in needs the DELETE target '{d.Target}' in the FROM clause.");
                t = targetSrc.Table;
                string where = d.Where != null ? " WHERE " + tr.Cond(d.Where, scope) : "";
                sql = $"{with}DELETE FROM {t.Quoted} WHERE rowid IN (SELECT {targetSrc.SqlAlias}.rowid FROM {from}{where}{(d.Top != null ? " LIMIT " + tr.Expr(d.Top, null).Sql : "")})";
            }
            else
            {
                t = Target(d.Target);
                var src = new Source { Alias = d.Target.Name, SqlAlias = Sql.Q(d.Target.Name), Table = t, Name = d.Target, Columns = t.Columns.Select(c => (c.Name, c.Type)).ToList() };
                scope.Sources.Add(src);
                string where = d.Where != null ? " WHERE " + tr.Cond(d.Where, scope) : "";
                if (d.Top != null)
                    sql = $"{with}DELETE FROM {t.Quoted} WHERE rowid IN (SELECT rowid FROM {t.Quoted} AS {src.SqlAlias}{where} LIMIT {tr.Expr(d.Top, null).Sql})";
                else
                    sql = $"{with}DELETE FROM {t.Quoted} AS {src.SqlAlias}{where}";
            }
            string ret = Returning(d.Output, t, "DELETE", tr, out var outCols);
            int n;
            try { n = RunChange(sql + ret, tr.Params, d.Output, outCols); }
            finally { DropMaterialized(tr); }
            RowCount = n;
            Out.Done(Frame.InProc, Output.CmdDelete, NoCount ? (long?)null : n);
        }

        void Truncate(TruncateStmt s)
        {
            var t = Target(s.Table);
            RunSql($"DELETE FROM {t.Quoted}");
            if (t.IdentityColumn != null)
                RunSql($"UPDATE {Sql.Q(t.DbAlias)}.sqlite_sequence SET seq = @s WHERE name = @n", new Dictionary<string, object> { ["@s"] = t.IdentityColumn.Seed - 1, ["@n"] = t.SqliteName });
        }

        // ================= MERGE =================
        void Merge(MergeStmt m)
        {
            // SQL Server supports an OUTPUT clause on MERGE, including $action, but this stub
            // raises an error for it.
            if (m.Output != null) throw new TsqlException(8624, 16, 1, "MERGE ... OUTPUT is not supported by the stand-in.");
            var t = Target(m.Target);
            string talias = m.TargetAlias ?? m.Target.Name;
            var tr = new Translator(this);
            string with = tr.CteClause(m.With);
            // the source rows, with whether each matches a target row, are fixed before anything changes
            var scope = new Scope(null);
            string srcSql = tr.From(new List<TableSource> { m.Source }, scope);
            var src = scope.Sources.Last();
            if (src.Columns == null) throw new TsqlException(8624, 16, 1, "The stand-in needs a MERGE source whose columns it knows.");
            var tsrc = new Source { Alias = talias, SqlAlias = Sql.Q(talias), Table = t, Columns = t.Columns.Select(c => (c.Name, c.Type)).ToList() };
            var both = new Scope(null);
            both.Sources.Add(tsrc);
            both.Sources.Add(src);
            string on = tr.Cond(m.On, both);
            string stage = "__merge" + (++tableVarCounter);
            RunSql($"{with}CREATE TEMP TABLE {Sql.Q(stage)} AS SELECT {string.Join(", ", src.Columns.Select(c => src.Sql(c.Name) + " AS " + Sql.Q(c.Name)))}, " +
                   $"EXISTS (SELECT 1 FROM {t.Quoted} AS {tsrc.SqlAlias} WHERE {on}) AS __matched FROM {srcSql}", tr.Params);
            try
            {
                var staged = new Source { Alias = src.Alias, SqlAlias = Sql.Q(src.Alias), Columns = src.Columns };
                var ms = new Scope(null);
                ms.Sources.Add(tsrc);
                ms.Sources.Add(staged);
                var tr2 = new Translator(this) { Prefix = "@q" };
                string on2 = tr2.Cond(m.On, ms);
                string stageRef = $"temp.{Sql.Q(stage)} AS {staged.SqlAlias}";
                int total = 0;
                var bySource = m.Whens.FirstOrDefault(w => w.Match == "NOTMATCHEDBYSOURCE");
                List<object[]> unmatchedTargets = null;
                if (bySource != null)
                    unmatchedTargets = Query($"SELECT rowid FROM {t.Quoted} AS {tsrc.SqlAlias} WHERE NOT EXISTS (SELECT 1 FROM {stageRef} WHERE {on2})", null, out _);
                // SQL Server acts on each row through at most one WHEN clause, the first whose
                // condition holds. Here each clause runs as a separate statement in the order
                // written, so a row changed by one WHEN MATCHED clause can also be hit by a later
                // WHEN MATCHED clause.
                foreach (var w in m.Whens)
                {
                    var tw = new Translator(this) { Prefix = "@w" };
                    string extra = w.And != null ? " AND " + tw.Cond(w.And, ms) : "";
                    if (w.Match == "MATCHED" && w.Action == "UPDATE")
                    {
                        var sets = w.Sets.Select(s =>
                        {
                            var col = t.Column(s.Column.Column) ?? throw new TsqlException(207, 16, 1, $"Invalid column name '{s.Column.Column}'.");
                            return Sql.Q(col.Name) + " = " + CastTo(tw.Expr(s.Value, ms), col.Type).Sql;
                        });
                        // SQL Server raises an error when a MERGE would update or delete one
                        // target row because it matches more than one source row. This UPDATE ...
                        // FROM raises no error and applies only one of the matching source rows.
                        total += RunSql($"UPDATE {t.Quoted} AS {tsrc.SqlAlias} SET {string.Join(", ", sets)} FROM {stageRef} WHERE {on2}{extra}", Merged(tr2, tw));
                    }
                    else if (w.Match == "MATCHED" && w.Action == "DELETE")
                        total += RunSql($"DELETE FROM {t.Quoted} WHERE rowid IN (SELECT {tsrc.SqlAlias}.rowid FROM {t.Quoted} AS {tsrc.SqlAlias} JOIN {stageRef} ON {on2}{extra})", Merged(tr2, tw));
                    else if (w.Match == "NOTMATCHED")
                    {
                        var cols = w.Columns?.Select(n => t.Column(n) ?? throw new TsqlException(207, 16, 1, $"Invalid column name '{n}'.")).ToList()
                                   ?? t.Columns.Where(c => !c.Identity && c.ComputedText == null).ToList();
                        var srcOnly = new Scope(null);
                        srcOnly.Sources.Add(staged);
                        var vals = w.Values.Select((e, i) => IsDefaultMarker(e) ? DefaultValue(cols[i], tw).Sql : CastTo(tw.Expr(e, srcOnly), cols[i].Type).Sql).ToList();
                        var missing = t.Columns.Where(c => !cols.Contains(c) && c.DefaultText != null).ToList();
                        vals.AddRange(missing.Select(c => DefaultValue(c, tw).Sql));
                        string andSrc = w.And != null ? " AND " + tw.Cond(w.And, srcOnly) : "";
                        int n = RunSql($"INSERT INTO {t.Quoted} ({string.Join(", ", cols.Concat(missing).Select(c => Sql.Q(c.Name)))}) SELECT {string.Join(", ", vals)} FROM {stageRef} WHERE __matched = 0{andSrc}", tw.Params);
                        RecordIdentity(t, n);
                        total += n;
                    }
                    else if (w.Match == "NOTMATCHEDBYSOURCE" && unmatchedTargets.Count > 0)
                    {
                        string ids = string.Join(",", unmatchedTargets.Select(r => r[0]));
                        var tonly = new Scope(null);
                        tonly.Sources.Add(tsrc);
                        string andT = w.And != null ? " AND " + tw.Cond(w.And, tonly) : "";
                        if (w.Action == "DELETE")
                            total += RunSql($"DELETE FROM {t.Quoted} AS {tsrc.SqlAlias} WHERE rowid IN ({ids}){andT}", tw.Params);
                        else
                        {
                            var sets = w.Sets.Select(s => { var col = t.Column(s.Column.Column); return Sql.Q(col.Name) + " = " + CastTo(tw.Expr(s.Value, tonly), col.Type).Sql; });
                            total += RunSql($"UPDATE {t.Quoted} AS {tsrc.SqlAlias} SET {string.Join(", ", sets)} WHERE rowid IN ({ids}){andT}", tw.Params);
                        }
                    }
                }
                RowCount = total;
                Out.Done(Frame.InProc, Output.CmdMerge, NoCount ? (long?)null : total);
            }
            finally { RunSql($"DROP TABLE IF EXISTS temp.{Sql.Q(stage)}"); }
        }

        static Dictionary<string, object> Merged(Translator a, Translator b)
        {
            var d = new Dictionary<string, object>(a.Params);
            foreach (var kv in b.Params) d[kv.Key] = kv.Value;
            return d;
        }
    }
}

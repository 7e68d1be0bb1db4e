// Part of a stand-in for SQL Server, used because no SQL Server can run on this machine.
// A client session: its state, and the interpreter that runs T-SQL batches and procedure calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    sealed class TsqlException : Exception
    {
        public int Number; public byte Severity, State; public int Line; public string Procedure;
        public bool AbortBatch;
        public TsqlException(int number, byte severity, byte state, string message) : base(message)
        {
            Number = number; Severity = severity; State = state;
        }
    }

    sealed class Variable { public string Name; public SqlType Type; public object Value; public TableInfo Table; }

    /// <summary>The variables and scope of one batch, procedure or function call.</summary>
    sealed class Frame
    {
        public readonly Dictionary<string, Variable> Vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        public string ProcName;
        public bool InProc;
        public object ScopeIdentity;
        public TsqlException CaughtError;
        public object ReturnValue;
        public readonly List<string> TempTables = new List<string>();
        public readonly List<TableInfo> TableVars = new List<TableInfo>();
        public Database Db;
    }

    enum Flow { Normal, Break, Continue, Return }

    sealed partial class Session
    {
        [ThreadStatic] public static Session Current;
        public readonly Server Server;
        public readonly int Spid;
        public Login Login;
        public string HostName, AppName;
        public Database Db, LoginDatabase;
        public SqliteConnection Conn;
        public Output Out;
        public Frame Frame;
        public int TranCount;
        public bool NoCount, XactAbort, Killed;
        public int RowCount, LastError;
        public object Identity;
        public int TryDepth;
        public DateTime Now = DateTime.Now;
        public readonly DateTime LoginTime = DateTime.Now;
        public string IdentityInsert;   // table with IDENTITY_INSERT ON
        readonly HashSet<int> attached = new HashSet<int>();
        readonly Dictionary<string, TableInfo> tempTables = new Dictionary<string, TableInfo>(StringComparer.OrdinalIgnoreCase);
        int nestLevel, tableVarCounter;
        long transactionId;
        static readonly Dictionary<string, CreateRoutineStmt> routineCache = new Dictionary<string, CreateRoutineStmt>();

        public Session(Server server, int spid) { Server = server; Spid = spid; }

        // ================= connection =================
        public void Open(Database db)
        {
            Conn = new SqliteConnection("Data Source=:memory:;Version=3;Journal Mode=Default;");
            Conn.Open();
            RunSql("PRAGMA busy_timeout=30000; PRAGMA legacy_alter_table=ON; PRAGMA foreign_keys=OFF;");
            foreach (var d in Server.AllDatabases().Take(9)) Attach(d);
            Attach(db);
            Db = db;
        }

        public void Attach(Database db)
        {
            if (attached.Contains(db.Id)) return;
            // SQLite lets a connection attach only so many files, so this session keeps at most
            // nine; a further database detaches one that is neither master nor the current one,
            // and inside a transaction it fails with error 8624, where SQL Server can use any
            // database at any time.
            if (TranCount > 0 || attached.Count >= 9)
            {
                if (attached.Count >= 9 && TranCount == 0)
                {
                    var drop = attached.Where(id => id != 1 && id != Db?.Id).Select(id => id).FirstOrDefault();
                    if (drop != 0) { RunSql($"DETACH DATABASE \"d{drop}\""); attached.Remove(drop); }
                }
                else throw new TsqlException(8624, 16, 1, $"The stand-in cannot open database '{db.Name}' inside a transaction that began before this session first used it.");
            }
            RunSql($"ATTACH DATABASE {Sql.Lit(db.File)} AS {Sql.Q(db.Alias)}");
            attached.Add(db.Id);
        }

        void DetachDropped()
        {
            if (TranCount > 0) return;
            foreach (var id in attached.ToList())
                if (Server.GetDatabase(id) == null) { RunSql($"DETACH DATABASE \"d{id}\""); attached.Remove(id); }
        }

        public void Close()
        {
            try { if (TranCount > 0) RunSql("ROLLBACK"); } catch { }
            try { Conn?.Close(); Conn?.Dispose(); } catch { }
        }

        /// <summary>Resets the session when a pooled connection is reused (the client's reset flag).</summary>
        public void Reset()
        {
            if (TranCount > 0) { try { RunSql("ROLLBACK"); } catch { } TranCount = 0; ReloadCatalogs(); }
            foreach (var t in tempTables.Values.ToList()) DropSqliteTable(t);
            tempTables.Clear();
            NoCount = false; XactAbort = false; IdentityInsert = null; LastError = 0; RowCount = 0; Identity = null;
            Db = LoginDatabase;
        }

        // ================= running SQLite =================
        public int RunSql(string sql, Dictionary<string, object> ps = null)
        {
            using (var cmd = new SqliteCommand(sql, Conn))
            {
                Bind(cmd, ps);
                try
                {
                    cmd.ExecuteNonQuery();
                    using (var changes = new SqliteCommand("SELECT changes()", Conn)) return (int)(long)changes.ExecuteScalar();
                }
                catch (SqliteException e) { throw MapSqliteError(e, sql); }
            }
        }

        static void Bind(SqliteCommand cmd, Dictionary<string, object> ps)
        {
            if (ps == null) return;
            foreach (var kv in ps) cmd.Parameters.Add(new SqliteParameter(kv.Key, kv.Value ?? DBNull.Value));
        }

        public List<object[]> Query(string sql, Dictionary<string, object> ps, out List<string> names)
        {
            var rows = new List<object[]>();
            using (var cmd = new SqliteCommand(sql, Conn))
            {
                Bind(cmd, ps);
                try
                {
                    using (var r = cmd.ExecuteReader())
                    {
                        names = new List<string>();
                        for (int i = 0; i < r.FieldCount; i++) names.Add(r.GetName(i));
                        while (r.Read())
                        {
                            var row = new object[r.FieldCount];
                            for (int i = 0; i < row.Length; i++)
                            {
                                var v = r.GetValue(i);
                                row[i] = v is DBNull ? null : v;
                            }
                            rows.Add(row);
                        }
                    }
                }
                catch (SqliteException e) { throw MapSqliteError(e, sql); }
            }
            return rows;
        }

        public object Scalar(string sql, Dictionary<string, object> ps = null)
        {
            var rows = Query(sql, ps, out _);
            return rows.Count > 0 ? rows[0][0] : null;
        }

        /// <summary>Gives SQLite's errors the numbers and texts SQL Server would use.</summary>
        TsqlException MapSqliteError(SqliteException e, string sql)
        {
            if (e.InnerException is TsqlException inner) return inner;
            string m = e.Message;
            int nl = m.IndexOf('\n');
            string detail = nl >= 0 ? m.Substring(nl + 1).Trim() : m;
            var pending = Builtins.TakePendingError();
            if (pending != null) return pending;
            if (detail.StartsWith("FK:"))
            {
                var parts = detail.Split(':');
                return new TsqlException(547, 16, 0, $"The {parts[1]} statement conflicted with the {(parts[1] == "DELETE" ? "REFERENCE" : "FOREIGN KEY")} constraint \"{parts[2]}\". The conflict occurred in database \"{parts[3]}\", table \"{parts[4]}\"{(parts.Length > 5 ? ", column '" + parts[5] + "'" : "")}.");
            }
            if (detail.Contains("NOT NULL constraint failed:"))
            {
                string col = detail.Substring(detail.IndexOf(':') + 1).Trim();
                int dot = col.LastIndexOf('.');
                string table = dot > 0 ? col.Substring(0, dot) : col, c = dot > 0 ? col.Substring(dot + 1) : col;
                string verb = sql.TrimStart().StartsWith("UPDATE", StringComparison.OrdinalIgnoreCase) ? "UPDATE" : "INSERT";
                return new TsqlException(515, 16, 2, $"Cannot insert the value NULL into column '{c}', table '{Db.Name}.{table}'; column does not allow nulls. {verb} fails.");
            }
            if (detail.Contains("UNIQUE constraint failed:") || detail.Contains("PRIMARY KEY constraint failed"))
                return UniqueViolation(detail);
            if (detail.Contains("CHECK constraint failed"))
            {
                string name = detail.Substring(detail.IndexOf("failed", StringComparison.Ordinal) + 6).Trim(' ', ':');
                return new TsqlException(547, 16, 0, $"The INSERT statement conflicted with the CHECK constraint \"{name}\". The conflict occurred in database \"{Db.Name}\".");
            }
            if (detail.StartsWith("no such table")) return new TsqlException(208, 16, 1, "Invalid object name '" + detail.Substring(detail.IndexOf(':') + 1).Trim() + "'.");
            if (detail.StartsWith("no such column")) return new TsqlException(207, 16, 1, "Invalid column name '" + detail.Substring(detail.IndexOf(':') + 1).Trim() + "'.");
            if (detail.Contains("database is locked") || e.ErrorCode == SQLiteErrorCode.Busy)
                return new TsqlException(1222, 16, 56, "Lock request time out period exceeded.");
            return new TsqlException(8624, 16, 1, "The stand-in could not run this statement in SQLite: " + detail);
        }

        TsqlException UniqueViolation(string detail)
        {
            string cols = detail.Contains(":") ? detail.Substring(detail.IndexOf(':') + 1).Trim() : "";
            var names = cols.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            string table = names.Count > 0 && names[0].Contains(".") ? names[0].Substring(0, names[0].LastIndexOf('.')) : "";
            var colNames = names.Select(x => x.Substring(x.LastIndexOf('.') + 1)).ToList();
            TableInfo t = null;
            foreach (var d in Server.AllDatabases())
                t = t ?? d.Objects.Where(o => o.Table != null && (o.Schema + "." + o.Name).Equals(table, StringComparison.OrdinalIgnoreCase)).Select(o => o.Table).FirstOrDefault();
            t = t ?? tempTables.Values.FirstOrDefault(x => x.SqliteName.Equals(table, StringComparison.OrdinalIgnoreCase));
            var k = t?.Constraints.FirstOrDefault(x => (x.Kind == "PK" || x.Kind == "UQ") && x.Columns.Count == colNames.Count && x.Columns.All(c => colNames.Contains(c, StringComparer.OrdinalIgnoreCase)));
            if (k != null)
                return new TsqlException(2627, 14, 1, $"Violation of {(k.Kind == "PK" ? "PRIMARY KEY" : "UNIQUE KEY")} constraint '{k.Name}'. Cannot insert duplicate key in object '{t.Schema}.{t.Name}'.");
            var ix = t?.Indexes.FirstOrDefault(x => x.Unique && x.Columns.Count == colNames.Count && x.Columns.All(c => colNames.Contains(c, StringComparer.OrdinalIgnoreCase)));
            if (ix != null)
                return new TsqlException(2601, 14, 1, $"Cannot insert duplicate key row in object '{t.Schema}.{t.Name}' with unique index '{ix.Name}'.");
            return new TsqlException(2627, 14, 1, $"Violation of PRIMARY KEY constraint. Cannot insert duplicate key in object '{table}'.");
        }

        // ================= variables and expressions =================
        public Variable GetVar(string name)
        {
            if (Frame != null && Frame.Vars.TryGetValue(name, out var v)) return v;
            throw new TsqlException(137, 15, 2, $"Must declare the scalar variable \"{name}\".");
        }

        public void SetVar(string name, object value, string op = "=")
        {
            var v = GetVar(name);
            if (v.Table != null) throw new TsqlException(137, 15, 2, $"Must declare the scalar variable \"{name}\".");
            if (op != "=") value = Combine(v, op, value);
            v.Value = Values.Convert(value, v.Type);
        }

        object Combine(Variable v, string op, object value)
        {
            if (Values.IsNull(v.Value) || Values.IsNull(value)) return null;
            if (op == "+=" && v.Type.IsString) return Values.ToText(v.Value, 0) + Values.ToText(value, 0);
            decimal a = Values.ToDecimal(v.Value), b = Values.ToDecimal(value);
            switch (op)
            {
                case "+=": return a + b;
                case "-=": return a - b;
                case "*=": return a * b;
                case "/=": return v.Type.IsInteger ? decimal.Truncate(a / b) : a / b;
                case "%=": return a % b;
                case "&=": return (long)a & (long)b;
                case "|=": return (long)a | (long)b;
                case "^=": return (long)a ^ (long)b;
            }
            return value;
        }

        /// <summary>Evaluates an expression outside any query (SET, IF, arguments) through SQLite.</summary>
        public object Eval(Expr e, out SqlType type)
        {
            switch (e)
            {
                case Literal l: type = l.Type ?? SqlType.OfValue(l.Value); return l.Value;
                case VarRef v: { var var = GetVar(v.Name); type = var.Type; return var.Value; }
                case GlobalVar g: { var (val, t) = GlobalVariable(g.Name); type = t; return val; }
            }
            var tr = new Translator(this);
            var tx = tr.Expr(e, null);
            type = tx.Type;
            try { return Values.FromStorage(Scalar("SELECT " + tx.Sql, tr.Params), tx.Type); }
            finally { DropMaterialized(tr); }
        }

        public object Eval(Expr e) => Eval(e, out _);

        public object EvalTx(Tx tx, Dictionary<string, object> ps) => Values.FromStorage(Scalar("SELECT " + tx.Sql, ps), tx.Type);

        public bool EvalCondition(Expr e)
        {
            var tr = new Translator(this);
            var tx = tr.Expr(e, null);
            try { return Scalar("SELECT CASE WHEN " + tx.Sql + " THEN 1 ELSE 0 END", tr.Params) is long l && l == 1; }
            finally { DropMaterialized(tr); }
        }

        void DropMaterialized(Translator tr)
        {
            foreach (var t in tr.Materialized) DropSqliteTable(t);
        }

        public (object, SqlType) GlobalVariable(string name)
        {
            // Several values are fixed here and do not follow the session as in SQL Server:
            // @@PROCID is always 0 instead of the running module's object id, @@FETCH_STATUS is
            // always -1 instead of the last cursor fetch's status, @@LOCK_TIMEOUT stays -1 because
            // SET LOCK_TIMEOUT falls into SetOption's default branch, and @@OPTIONS reflects only
            // NOCOUNT.
            switch (name)
            {
                case "@@ROWCOUNT": return (RowCount, SqlType.Int);
                case "@@ERROR": return (LastError, SqlType.Int);
                case "@@TRANCOUNT": return (TranCount, SqlType.Int);
                case "@@IDENTITY": return (Identity, SqlType.Numeric38);
                case "@@SPID": return ((short)Spid, SqlType.SmallInt);
                case "@@VERSION": return (Server.VersionString, SqlType.NVarChar(300));
                case "@@SERVERNAME": return (Server.ServerName, SqlType.SysName);
                case "@@SERVICENAME": return ("MSSQLSERVER", SqlType.SysName);
                case "@@LANGUAGE": return ("us_english", SqlType.SysName);
                case "@@LANGID": return ((short)0, SqlType.SmallInt);
                case "@@DATEFIRST": return ((byte)7, SqlType.TinyInt);
                case "@@MAX_PRECISION": return ((byte)38, SqlType.TinyInt);
                case "@@NESTLEVEL": return (nestLevel, SqlType.Int);
                case "@@PROCID": return (0, SqlType.Int);
                case "@@OPTIONS": return (NoCount ? 5496 : 4984, SqlType.Int);
                case "@@MICROSOFTVERSION": return (13 << 24 | 6300, SqlType.Int);
                case "@@MAX_CONNECTIONS": return (32767, SqlType.Int);
                case "@@LOCK_TIMEOUT": return (-1, SqlType.Int);
                case "@@TEXTSIZE": return (2147483647, SqlType.Int);
                case "@@FETCH_STATUS": return (-1, SqlType.Int);
            }
            throw new TsqlException(195, 15, 10, $"'{name}' is not a recognized built-in function name.");
        }

        // ================= temp tables and routines =================
        public TableInfo FindTempTable(string name)
        {
            if (name.StartsWith("@"))
                return Frame != null && Frame.Vars.TryGetValue(name, out var v) ? v.Table : null;
            return tempTables.TryGetValue(name, out var t) ? t : null;
        }

        public CreateRoutineStmt Routine(Database db, DbObject o)
        {
            if (o.Routine != null) return o.Routine;
            lock (routineCache)
            {
                if (!routineCache.TryGetValue(o.Definition, out var r))
                {
                    r = (CreateRoutineStmt)new Parser(o.Definition).ParseBatch().Single(s => s is CreateRoutineStmt);
                    routineCache[o.Definition] = r;
                }
                o.Routine = r;
                return r;
            }
        }

        void DropSqliteTable(TableInfo t)
        {
            try { RunSql($"DROP TABLE IF EXISTS {t.Quoted}"); } catch { }
        }

        public void ReloadCatalogs()
        {
            foreach (var id in attached)
            {
                var db = Server.GetDatabase(id);
                if (db != null) db.Load(Conn);
            }
        }

        // ================= entry points =================
        public void ExecuteBatch(string text)
        {
            Current = this;
            DetachDropped();
            List<Stmt> stmts;
            try { stmts = new Parser(text).ParseBatch(); }
            catch (TsqlException e)
            {
                SendError(e, null);
                return;
            }
            var frame = new Frame { Db = Db };
            RunFrame(frame, () => ExecBlock(stmts));
            oleObjects.Clear();   // OLE Automation objects live until the end of the batch
        }

        /// <summary>Runs a batch or procedure body in a frame; a batch-aborting error ends it.</summary>
        void RunFrame(Frame frame, Func<Flow> body)
        {
            var saved = Frame;
            Frame = frame;
            try { body(); }
            catch (TsqlException e) when (TryDepth == 0 && nestLevel == 0)
            {
                SendError(e, frame);
                if (XactAbort && TranCount > 0) RollbackAll();
            }
            finally
            {
                CleanupFrame(frame);
                Frame = saved;
            }
        }

        void CleanupFrame(Frame frame)
        {
            foreach (var t in frame.TableVars) DropSqliteTable(t);
            foreach (var name in frame.TempTables)
                if (tempTables.TryGetValue(name, out var t)) { DropSqliteTable(t); tempTables.Remove(name); }
        }

        public void SendError(TsqlException e, Frame frame)
        {
            if (e.Procedure == null && frame?.ProcName != null) e.Procedure = frame.ProcName;
            Out.Error(e, Server.ServerName);
            Out.Done(frame?.InProc ?? false, 0, null, e.Severity > 10);
            LastError = e.Number;
        }

        Flow ExecBlock(List<Stmt> stmts)
        {
            foreach (var s in stmts)
            {
                var f = Exec(s);
                if (f != Flow.Normal) return f;
            }
            return Flow.Normal;
        }

        /// <summary>Runs one statement. Outside TRY blocks an error ends the statement, is sent, and the batch goes on.</summary>
        Flow Exec(Stmt s)
        {
            Now = DateTime.Now;
            try
            {
                var f = Dispatch(s);
                if (!(s is BlockStmt || s is IfStmt || s is WhileStmt || s is TryCatchStmt)) LastError = 0;
                return f;
            }
            catch (Exception ex) when (!(ex is TsqlException) && !(ex is BatchAbort))
            {
                var e = ex is SqliteException se ? MapSqliteError(se, "") : new TsqlException(8624, 16, 1, "The stand-in failed on this statement: " + ex.Message);
                if (!(ex is SqliteException)) Console.Error.WriteLine(ex);
                return Fail(e, s);
            }
            catch (TsqlException e)
            {
                return Fail(e, s);
            }
        }

        Flow Fail(TsqlException e, Stmt s)
        {
            if (e.Line == 0) e.Line = s.Line;
            if (e.Procedure == null) e.Procedure = Frame.ProcName;
            if (TryDepth > 0 || e.AbortBatch) throw e;
            if (XactAbort && e.Severity > 10)
            {
                e.AbortBatch = true;
                throw e;
            }
            SendError(e, Frame);
            return Flow.Normal;
        }

        sealed class BatchAbort : Exception { }

        Flow Dispatch(Stmt s)
        {
            var target = (s as InsertStmt)?.Target ?? (s as UpdateStmt)?.Target ?? (s as DeleteStmt)?.Target ?? (s as MergeStmt)?.Target;
            if (TranCount == 0 && target != null) CountTransaction(target);
            switch (s)
            {
                case BlockStmt b: return ExecBlock(b.Body);
                case IfStmt i:
                    if (EvalCondition(i.Cond)) return Exec(i.Then);
                    return i.Else != null ? Exec(i.Else) : Flow.Normal;
                case WhileStmt w:
                {
                    int guard = 0;
                    while (EvalCondition(w.Cond))
                    {
                        var f = Exec(w.Body);
                        if (f == Flow.Break) break;
                        if (f == Flow.Return) return f;
                        // After ten million passes the loop is ended with error 8624, a limit SQL
                        // Server does not have.
                        if (++guard > 10000000) throw new TsqlException(8624, 16, 1, "WHILE loop ran too long.");
                    }
                    return Flow.Normal;
                }
                case BreakStmt _: return Flow.Break;
                case ContinueStmt _: return Flow.Continue;
                case ReturnStmt r:
                    Frame.ReturnValue = r.Value != null ? Eval(r.Value) : null;
                    return Flow.Return;
                case TryCatchStmt t: return TryCatch(t);
                case DeclareStmt d: Declare(d); return Flow.Normal;
                case SetVarStmt sv:
                    SetVar(sv.Name, Eval(sv.Value), sv.Op);
                    RowCount = 1;
                    return Flow.Normal;
                case SetOptionStmt so: SetOption(so); return Flow.Normal;
                case SelectStmt sel: Select(sel); return Flow.Normal;
                case InsertStmt ins: Insert(ins); return Flow.Normal;
                case UpdateStmt upd: Update(upd); return Flow.Normal;
                case DeleteStmt del: Delete(del); return Flow.Normal;
                case MergeStmt m: Merge(m); return Flow.Normal;
                case TruncateStmt tr: Truncate(tr); return Flow.Normal;
                case TranStmt t: Transaction(t); return Flow.Normal;
                case RaiserrorStmt r: Raiserror(r); return Flow.Normal;
                case ThrowStmt t: Throw(t); return Flow.Normal;
                case PrintStmt p:
                    Out.Message(0xAB, 0, 1, 0, Values.ToText(Eval(p.Value) ?? "", 0), Server.ServerName, Frame.ProcName ?? "", p.Line);
                    return Flow.Normal;
                case ExecStmt e: ExecProcStatement(e); return Flow.Normal;
                case UseStmt u: Use(u.Database); return Flow.Normal;
                case WaitforStmt w:
                {
                    var v = Eval(w.Time);
                    var ts = Values.ToDateTime(v).TimeOfDay;
                    if (w.Delay) System.Threading.Thread.Sleep(ts);
                    else { var wait = ts - DateTime.Now.TimeOfDay; if (wait > TimeSpan.Zero) System.Threading.Thread.Sleep(wait); }
                    return Flow.Normal;
                }
                case KillStmt k: Kill(k); return Flow.Normal;
                case GrantStmt g: Grant(g); return Flow.Normal;
                default: Ddl(s); return Flow.Normal;
            }
        }

        Flow TryCatch(TryCatchStmt t)
        {
            TryDepth++;
            Flow f;
            try
            {
                f = ExecBlock(t.Try.Body);
                TryDepth--;
                return f;
            }
            catch (TsqlException e)
            {
                TryDepth--;
                if (e.Line == 0) e.Line = t.Line;
                var saved = Frame.CaughtError;
                Frame.CaughtError = e;
                LastError = e.Number;
                try { return ExecBlock(t.Catch.Body); }
                finally { Frame.CaughtError = saved; }
            }
        }

        void Declare(DeclareStmt d)
        {
            foreach (var v in d.Vars)
            {
                if (Frame.Vars.ContainsKey(v.Name))
                    throw new TsqlException(134, 15, 1, $"The variable name '{v.Name}' has already been declared. Variable names must be unique within a query batch or stored procedure.");
                if (v.Table != null)
                {
                    var t = BuildTable(new ObjectName { Name = v.Name }, v.Table, temp: true);
                    t.SqliteName = "@" + v.Name.Substring(1) + "#" + (++tableVarCounter);
                    CreateSqliteTable(t);
                    Frame.TableVars.Add(t);
                    Frame.Vars[v.Name] = new Variable { Name = v.Name, Type = new SqlType(TypeKind.Table), Table = t };
                    continue;
                }
                var var = new Variable { Name = v.Name, Type = v.Type };
                Frame.Vars[v.Name] = var;
                if (v.Init != null) var.Value = Values.Convert(Eval(v.Init), v.Type);
            }
        }

        void SetOption(SetOptionStmt s)
        {
            string w = s.Words[0];
            bool on = s.Value == "ON";
            switch (w)
            {
                case "NOCOUNT": NoCount = on; break;
                case "XACT_ABORT": XactAbort = on; break;
                case "IDENTITY_INSERT":
                {
                    var t = new Translator(this).ResolveTable(s.Table, true).Table;
                    if (t.IdentityColumn == null) throw new TsqlException(8106, 16, 1, $"Table '{s.Table}' does not have the identity property. Cannot perform SET operation.");
                    IdentityInsert = on ? t.DbAlias + "." + t.SqliteName : null;
                    break;
                }
                case "ROWCOUNT":
                    // SQL Server would cap the rows later statements affect; here only 0 is
                    // accepted and any other value fails the statement.
                    if (s.Value != "0") throw new TsqlException(8624, 16, 1, "SET ROWCOUNT other than 0 is not supported by the stand-in.");
                    break;
                default: break;   // session options that change nothing the stand-in does (ANSI_NULLS, QUOTED_IDENTIFIER, isolation level, ...)
            }
        }

        void Use(string name)
        {
            var db = Server.GetDatabase(name);
            if (db == null) throw new TsqlException(911, 16, 1, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
            Attach(db);
            string old = Db.Name;
            Db = db;
            Out.EnvChange(1, db.Name, old);
            Out.Message(0xAB, 5701, 1, 0, $"Changed database context to '{db.Name}'.", Server.ServerName, Frame.ProcName ?? "", 1);
        }

        // ================= errors =================
        void Raiserror(RaiserrorStmt r)
        {
            object msgVal = Eval(r.Message);
            int sev = Convert.ToInt32(Values.ToDecimal(Eval(r.Severity)));
            int state = Convert.ToInt32(Values.ToDecimal(Eval(r.State)));
            int number = 50000;
            string msg;
            // A numeric message is never looked up: every number is reported as missing from
            // sys.messages with error 18054 and severity at least 16, even where SQL Server would
            // find the message (for example one added with sp_addmessage).
            if (msgVal is int || msgVal is long || msgVal is decimal)
            {
                number = Convert.ToInt32(msgVal);
                msg = $"Error {number}, severity {sev}, state {state} was raised, but no message with that error number was found in sys.messages. If error is larger than 50000, make sure the user-defined message is added using sp_addmessage.";
                number = 18054;
                sev = Math.Max(sev, 16);
            }
            else msg = Builtins.FormatMessage(Values.ToText(msgVal, 0), r.Args.Select(a => Eval(a)).ToList());
            if (r.Options.Contains("SETERROR")) LastError = number;
            var e = new TsqlException(number, (byte)Math.Min(25, Math.Max(0, sev)), (byte)Math.Max(0, Math.Min(255, state)), msg) { Line = r.Line };
            if (sev <= 10)
            {
                e.Procedure = Frame.ProcName;
                Out.Error(e, Server.ServerName);
                return;
            }
            throw e;
        }

        void Throw(ThrowStmt t)
        {
            if (t.Number == null)
            {
                var c = Frame.CaughtError ?? throw new TsqlException(10704, 16, 1, "To rethrow an error, a THROW statement must be used inside a CATCH block.");
                throw new TsqlException(c.Number, c.Severity, c.State, c.Message) { Line = c.Line, Procedure = c.Procedure };
            }
            int number = Convert.ToInt32(Values.ToDecimal(Eval(t.Number)));
            if (number < 50000) throw new TsqlException(35100, 16, 10, $"Error number {number} in the THROW statement is outside the valid range. Specify an error number in the valid range of 50000 to 2147483647.");
            throw new TsqlException(number, 16, (byte)Convert.ToInt32(Values.ToDecimal(Eval(t.State))), Values.ToText(Eval(t.Message), 0)) { Line = t.Line };
        }

        // ================= transactions =================
        byte[] TransactionDescriptor() => BitConverter.GetBytes(transactionId);

        void BeginTransaction()
        {
            if (TranCount == 0)
            {
                System.Threading.Interlocked.Increment(ref Db.Transactions);
                // BEGIN IMMEDIATE takes SQLite's write lock when the transaction starts, so writes
                // from other sessions wait on it for up to the 30 second busy_timeout and then get
                // error 1222, while SQL Server locks only the rows and pages a transaction
                // touches.
                RunSql("BEGIN IMMEDIATE");
                transactionId = ((long)Spid << 32) | (uint)Environment.TickCount;
                Out.EnvChangeBytes(8, TransactionDescriptor(), new byte[0]);
            }
            TranCount++;
        }

        void Commit()
        {
            if (TranCount == 0) throw new TsqlException(3902, 16, 1, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            if (--TranCount == 0)
            {
                RunSql("COMMIT");
                Out.EnvChangeBytes(9, new byte[0], TransactionDescriptor());
            }
        }

        void RollbackAll()
        {
            if (TranCount == 0) throw new TsqlException(3903, 16, 1, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            TranCount = 0;
            RunSql("ROLLBACK");
            ReloadCatalogs();
            Out.EnvChangeBytes(10, new byte[0], TransactionDescriptor());
        }

        void Transaction(TranStmt t)
        {
            switch (t.Action)
            {
                case "BEGIN": BeginTransaction(); break;
                case "COMMIT": Commit(); break;
                case "ROLLBACK":
                    if (t.Name != null && savepoints.Contains(t.Name))
                    {
                        RunSql($"ROLLBACK TO {Sql.Q("sp_" + t.Name)}");
                        ReloadCatalogs();
                    }
                    else RollbackAll();
                    break;
                case "SAVE":
                    if (TranCount == 0) throw new TsqlException(628, 16, 0, "Cannot issue SAVE TRANSACTION when there is no active transaction.");
                    RunSql($"SAVEPOINT {Sql.Q("sp_" + t.Name)}");
                    savepoints.Add(t.Name);
                    break;
            }
        }
        readonly HashSet<string> savepoints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Transaction manager requests (TDS message 0x0E) from SqlConnection.BeginTransaction and its commit/rollback.</summary>
        public void TransactionRequest(byte[] msg)
        {
            Current = this;
            var r = new TdsReader(msg, TdsRequests.SkipAllHeaders(msg));
            int type = r.UShort();
            try
            {
                switch (type)
                {
                    case 5: BeginTransaction(); break;
                    case 7: Commit(); break;
                    case 8: RollbackAll(); break;
                    // Only begin, commit and rollback are handled; other transaction manager
                    // requests, such as saving a savepoint, fail with error 8624, where SQL Server
                    // carries them out.
                    default: throw new TsqlException(8624, 16, 1, $"Transaction manager request {type} is not supported by the stand-in.");
                }
                Out.Done(false, type == 5 ? Output.CmdBeginTran : type == 7 ? Output.CmdCommit : Output.CmdRollback, null);
            }
            catch (TsqlException e) { SendError(e, null); }
        }

        /// <summary>Runs a multi-statement table-valued function and returns the table holding its result.</summary>
        public TableInfo RunTableFunction(Database db, DbObject o, CreateRoutineStmt fn, List<object> args)
        {
            var frame = NewRoutineFrame(db, o, fn, args.Select((a, i) => (fn.Params[i].Name, a)).ToList());
            var table = BuildTable(new ObjectName { Name = fn.ReturnTableVar }, fn.ReturnTable, temp: true);
            table.SqliteName = "@" + fn.ReturnTableVar.Substring(1) + "#" + (++tableVarCounter);
            CreateSqliteTable(table);
            frame.Vars[fn.ReturnTableVar] = new Variable { Name = fn.ReturnTableVar, Type = new SqlType(TypeKind.Table), Table = table };
            InRoutine(frame, db, () => ExecBlock(((BlockStmt)fn.Body).Body));
            return table;
        }

        /// <summary>Runs a scalar user function (called from SQLite through t('udf', ...)).</summary>
        public object RunScalarFunction(int dbId, int objectId, List<object> args)
        {
            var db = Server.GetDatabase(dbId);
            var o = db.FindById(objectId);
            var fn = Routine(db, o);
            var frame = NewRoutineFrame(db, o, fn, args.Select((a, i) => (fn.Params[i].Name, a)).ToList());
            InRoutine(frame, db, () => Exec(fn.Body));
            return Values.Convert(frame.ReturnValue, fn.Returns);
        }

        Frame NewRoutineFrame(Database db, DbObject o, CreateRoutineStmt fn, List<(string, object)> args)
        {
            var frame = new Frame { ProcName = o.Name, InProc = true, Db = db };
            foreach (var p in fn.Params)
            {
                var arg = args.FirstOrDefault(a => a.Item1.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
                object v = arg.Item1 != null ? arg.Item2 : p.Default != null ? Eval(p.Default) : null;
                frame.Vars[p.Name] = new Variable { Name = p.Name, Type = p.Type, Value = Values.Convert(v, p.Type) };
            }
            return frame;
        }

        void InRoutine(Frame frame, Database db, Func<Flow> body)
        {
            var savedFrame = Frame; var savedDb = Db;
            if (++nestLevel > 32) { nestLevel--; throw new TsqlException(217, 16, 1, "Maximum stored procedure, function, trigger, or view nesting level exceeded (limit 32)."); }
            bool noCount = NoCount, xactAbort = XactAbort;
            Frame = frame; Db = db;
            try { body(); }
            finally
            {
                nestLevel--;
                CleanupFrame(frame);
                Frame = savedFrame; Db = savedDb;
                NoCount = noCount; XactAbort = xactAbort;   // SET options made inside a module end with it
            }
        }

        void Kill(KillStmt k)
        {
            int spid = Convert.ToInt32(Values.ToDecimal(Eval(k.Spid)));
            Session target;
            lock (Server.Sessions) target = Server.Sessions.FirstOrDefault(x => x.Spid == spid);
            if (target == null) throw new TsqlException(6106, 16, 2, $"Process ID {spid} is not an active process ID.");
            if (target == this) throw new TsqlException(6104, 16, 1, "Cannot use KILL to kill your own process.");
            // The target only gets a flag: its handler ends the connection, rolling back any open
            // transaction, after it has replied to its next request, so a session that is idle or
            // still running keeps going until then, unlike SQL Server, where KILL ends the session
            // at once.
            target.Killed = true;
        }

        void Grant(GrantStmt g)
        {
            // permissions are recorded but not enforced: every login the stand-in admits may do everything
            foreach (var p in g.Principals)
                RunSql($"INSERT INTO {Sql.Q(Db.Alias)}.__permissions VALUES (@a, @b, @c, @d)", new Dictionary<string, object>
                { ["@a"] = g.Action, ["@b"] = string.Join(" ", g.Permissions), ["@c"] = g.On?.ToString(), ["@d"] = p });
        }
    }
}

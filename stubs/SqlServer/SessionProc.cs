// Part of a stand-in for SQL Server, used because no SQL Server can run on this machine.
// Procedure calls: EXEC in T-SQL, RPC requests from the client, sp_executesql, dynamic SQL and system procedures.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlServerStandIn
{
    /// <summary>An argument of a procedure call, from T-SQL or from an RPC request.</summary>
    sealed class Arg
    {
        public string Name; public object Value; public SqlType Type; public bool Output, Default;
        public object Result;   // the OUTPUT value after the call
        public bool HasResult;
    }

    sealed partial class Session
    {
        // ================= RPC =================
        public void ExecuteRpc(byte[] msg)
        {
            Current = this;
            DetachDropped();
            List<RpcRequest> reqs;
            try { reqs = TdsRequests.ReadRpc(msg); }
            catch (TsqlException e) { SendError(e, null); return; }
            foreach (var req in reqs)
            {
                Now = DateTime.Now;
                var args = req.Params.Select(p => new Arg { Name = p.Name, Value = p.Value, Type = p.Type, Output = p.Output, Default = p.IsDefault }).ToList();
                int rc = 0;
                bool failed = false;
                var top = new Frame { Db = Db, InProc = true };
                var saved = Frame;
                Frame = top;
                try
                {
                    string name = req.ProcName;
                    // Among the numbered RPC procedures, only ID 10 (sp_executesql) is run; the
                    // rest raise error 8624 below. SQL Server also runs the others, such as
                    // sp_prepare, sp_execute and the sp_cursor family.
                    if (req.ProcId == 10 || (name != null && IsSystemName(name, "sp_executesql")))
                        ExecuteSql(args);
                    else if (req.ProcId != 0)
                        throw new TsqlException(8624, 16, 1, $"RPC procedure id {req.ProcId} is not supported by the stand-in.");
                    else
                        rc = CallByName(ParseName(name), args);
                }
                catch (TsqlException e)
                {
                    if (e.Procedure == null && req.ProcName != null) e.Procedure = ParseName(req.ProcName).Name;
                    SendError(e, top);
                    failed = true;
                    if (XactAbort && TranCount > 0) RollbackAll();
                }
                finally { Frame = saved; }
                Out.ReturnStatus(rc);
                for (int i = 0; i < req.Params.Count; i++)
                    if (req.Params[i].Output) Out.ReturnValue(i, req.Params[i], args[i].HasResult ? args[i].Result : args[i].Value);
                Out.Done(false, 0, null, failed, proc: true);
            }
            oleObjects.Clear();
        }

        static ObjectName ParseName(string s)
        {
            var p = new Parser(s);
            return p.ParseObjectNameOnly();
        }

        static bool IsSystemName(string name, string proc)
        {
            var n = ParseName(name);
            return n.Name.Equals(proc, StringComparison.OrdinalIgnoreCase);
        }

        // ================= EXEC =================
        void ExecProcStatement(ExecStmt e)
        {
            if (e.DynamicSql != null)
            {
                string sql = Values.ToText(Eval(e.DynamicSql), 0);
                RunDynamic(sql, new Frame { Db = Db, InProc = Frame.InProc, ProcName = Frame.ProcName });
                return;
            }
            ObjectName name = e.Proc ?? ParseName(Values.ToText(GetVar(e.ProcVar).Value, 0));
            var args = new List<Arg>();
            foreach (var a in e.Args)
            {
                var arg = new Arg { Name = a.Name, Output = a.Output, Default = a.Default };
                if (!a.Default)
                {
                    arg.Value = Eval(a.Value, out var t);
                    arg.Type = t;
                    if (a.Output && !(a.Value is VarRef))
                        throw new TsqlException(179, 15, 1, "Cannot use the OUTPUT option when passing a constant to a stored procedure.");
                }
                args.Add(arg);
            }
            int rc = CallByName(name, args);
            for (int i = 0; i < e.Args.Count; i++)
                if (e.Args[i].Output && e.Args[i].Value is VarRef v && args[i].HasResult)
                    SetVar(v.Name, args[i].Result);
            if (e.ReturnVar != null) SetVar(e.ReturnVar, rc);
        }

        void RunDynamic(string sql, Frame frame)
        {
            var stmts = new Parser(sql).ParseBatch();
            var savedFrame = Frame; var savedDb = Db;
            bool noCount = NoCount, xactAbort = XactAbort;
            Frame = frame;
            nestLevel++;
            try { ExecBlock(stmts); }
            finally
            {
                nestLevel--;
                NoCount = noCount; XactAbort = xactAbort;
                CleanupFrame(frame);
                Frame = savedFrame;
                if (Db != savedDb) { Out.EnvChange(1, savedDb.Name, Db.Name); Db = savedDb; }
            }
        }

        int CallByName(ObjectName name, List<Arg> args)
        {
            string n = name.Name.ToLowerInvariant();
            if (name.Schema == null || name.Schema.Equals("sys", StringComparison.OrdinalIgnoreCase) || name.Schema.Equals("dbo", StringComparison.OrdinalIgnoreCase))
            {
                switch (n)
                {
                    case "sp_executesql": ExecuteSql(args); return 0;
                    case "sp_addsrvrolemember": ServerRole(Text(args, 0), Text(args, 1), true); return 0;
                    case "sp_dropsrvrolemember": ServerRole(Text(args, 0), Text(args, 1), false); return 0;
                    case "sp_rename": Rename(Text(args, 0), Text(args, 1), args.Count > 2 ? Text(args, 2) : null); return 0;
                    case "xp_servicecontrol": return ServiceControl(Text(args, 0), Text(args, 1));
                    case "sp_configure": return Configure(Text(args, 0), args.Count > 1 ? args[1].Value : null);
                    case "sp_oacreate": case "sp_oamethod": case "sp_oagetproperty": case "sp_oadestroy": case "sp_oageterrorinfo":
                        return OleAutomation(n, args);
                }
            }
            var db = name.Database != null ? Server.GetDatabase(name.Database) : Db;
            if (db == null) throw new TsqlException(911, 16, 1, $"Database '{name.Database}' does not exist. Make sure that the name is entered correctly.");
            Attach(db);
            var o = db.Resolve(name, x => x.Type == "P");
            if (o == null && name.Schema == null) o = db.Find(null, name.Name, x => x.Type == "P");
            if (o == null) throw new TsqlException(2812, 16, 62, $"Could not find stored procedure '{name.Name}'.");
            return CallProcedure(db, o, args);
        }

        /// <summary>
        /// xp_servicecontrol for the services of this instance: the database engine is this process and runs;
        /// the stand-in has no SQL Server Agent, so the agent is stopped and cannot be started.
        /// </summary>
        int ServiceControl(string action, string service)
        {
            action = (action ?? "").ToUpperInvariant();
            service = (service ?? "").ToUpperInvariant();
            bool engine = service == "MSSQLSERVER" || service == "SQLSERVER";
            if (!engine && service != "SQLSERVERAGENT" && service != "SQLAGENT")
                throw new TsqlException(22003, 16, 1, "xp_servicecontrol() returned error 1060, 'The specified service does not exist as an installed service.'");
            if (action == "QUERYSTATE")
            {
                SendRows(new List<ResultColumn> { new ResultColumn("Current Service State", SqlType.NVarChar(128)) },
                    new List<object[]> { new object[] { engine ? "Running." : "Stopped." } });
                Out.Done(Frame.InProc, Output.CmdSelect, NoCount ? (long?)null : 1);
                return 0;
            }
            if (engine && action == "START") throw new TsqlException(22003, 16, 1, "xp_servicecontrol() returned error 1056, 'An instance of the service is already running.'");
            throw new TsqlException(22003, 16, 1, "xp_servicecontrol() returned error 1060, 'The specified service does not exist as an installed service.'");
        }

        static string Text(List<Arg> args, int i) => i < args.Count ? Values.ToText(args[i].Value, 0) : null;

        /// <summary>Binds arguments to a procedure's parameters, runs its body, and returns its return value.</summary>
        int CallProcedure(Database db, DbObject o, List<Arg> args)
        {
            var proc = Routine(db, o);
            var frame = new Frame { ProcName = o.Name, InProc = true, Db = db };
            var bound = new Dictionary<string, Arg>(StringComparer.OrdinalIgnoreCase);
            int pos = 0;
            bool named = false;
            foreach (var a in args)
            {
                if (a.Name == null || a.Name == "")
                {
                    // The text always names parameter number 2. SQL Server's error 119 names the
                    // position of the first unnamed argument that follows a named one.
                    if (named) throw new TsqlException(119, 15, 1, "Must pass parameter number 2 and subsequent parameters as '@name = value'. After the form '@name = value' has been used, all subsequent parameters must be passed in the form '@name = value'.");
                    if (pos >= proc.Params.Count) throw new TsqlException(8144, 16, 2, $"Procedure or function {o.Name} has too many arguments specified.");
                    bound[proc.Params[pos++].Name] = a;
                }
                else
                {
                    named = true;
                    var p = proc.Params.FirstOrDefault(x => x.Name.Equals(a.Name, StringComparison.OrdinalIgnoreCase));
                    if (p == null) throw new TsqlException(8145, 16, 2, $"{a.Name} is not a parameter for procedure {o.Name}.");
                    bound[p.Name] = a;
                }
            }
            var saved = Frame;
            Frame = frame;
            try
            {
                foreach (var p in proc.Params)
                {
                    object v;
                    if (bound.TryGetValue(p.Name, out var a) && !a.Default) v = a.Value;
                    else if (p.Default != null) v = Eval(p.Default);
                    else if (p.Output && a != null) v = null;
                    else throw new TsqlException(201, 16, 4, $"Procedure or function '{o.Name}' expects parameter '{p.Name}', which was not supplied.") { Procedure = o.Name };
                    frame.Vars[p.Name] = new Variable { Name = p.Name, Type = p.Type, Value = Values.Convert(v, p.Type) };
                }
            }
            finally { Frame = saved; }
            InRoutine(frame, db, () => ExecBlock(((BlockStmt)proc.Body).Body));
            foreach (var p in proc.Params.Where(p => p.Output))
                if (bound.TryGetValue(p.Name, out var a) && a.Output) { a.Result = frame.Vars[p.Name].Value; a.HasResult = true; }
            return frame.ReturnValue == null ? 0 : Convert.ToInt32(Values.ToDecimal(frame.ReturnValue));
        }

        /// <summary>sp_executesql: statement, parameter declarations, then the parameters' values.</summary>
        void ExecuteSql(List<Arg> args)
        {
            if (args.Count == 0 || args[0].Value == null)
                throw new TsqlException(214, 16, 2, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.");
            string sql = Values.ToText(args[0].Value, 0);
            var decls = args.Count > 1 && args[1].Value != null ? new Parser(Values.ToText(args[1].Value, 0)).ParseParamList() : new List<ParamDef>();
            var frame = new Frame { Db = Db, InProc = true, ProcName = Frame?.ProcName };
            var rest = args.Skip(2).ToList();
            for (int i = 0; i < decls.Count; i++)
            {
                var d = decls[i];
                var a = rest.FirstOrDefault(x => d.Name.Equals(x.Name, StringComparison.OrdinalIgnoreCase)) ?? (i < rest.Count && string.IsNullOrEmpty(rest[i].Name) ? rest[i] : null);
                if (a == null && d.Default == null)
                    throw new TsqlException(8178, 16, 1, $"The parameterized query '({Values.ToText(args[1].Value, 0)})' expects the parameter '{d.Name}', which was not supplied.");
                object v = a != null ? a.Value : Eval(d.Default);
                frame.Vars[d.Name] = new Variable { Name = d.Name, Type = d.Type, Value = Values.Convert(v, d.Type) };
            }
            RunDynamic(sql, frame);
            for (int i = 0; i < decls.Count; i++)
            {
                if (!decls[i].Output) continue;
                var a = rest.FirstOrDefault(x => decls[i].Name.Equals(x.Name, StringComparison.OrdinalIgnoreCase)) ?? (i < rest.Count ? rest[i] : null);
                if (a != null && a.Output) { a.Result = frame.Vars[decls[i].Name].Value; a.HasResult = true; }
            }
        }

        /// <summary>sp_rename for tables and columns.</summary>
        void Rename(string objName, string newName, string kind)
        {
            var parts = ParseName(objName);
            // Any @objtype other than COLUMN, such as INDEX or USERDATATYPE, falls through to the
            // table rename below. There it fails unless the name resolves to a user table. SQL
            // Server handles those kinds itself.
            if (kind != null && kind.Equals("COLUMN", StringComparison.OrdinalIgnoreCase))
            {
                var tableName = new ObjectName { Schema = parts.Database, Name = parts.Schema };
                var (db, schema) = TargetDb(tableName);
                var o = db.Resolve(new ObjectName { Schema = schema, Name = tableName.Name }, x => x.Type == "U") ?? throw new TsqlException(15248, 11, 1, $"Either the parameter @objname is ambiguous or the claimed @objtype (COLUMN) is wrong.");
                var t = Copy(o.Table);
                var col = t.Column(parts.Name) ?? throw new TsqlException(15248, 11, 1, $"Either the parameter @objname is ambiguous or the claimed @objtype (COLUMN) is wrong.");
                string old = col.Name;
                col.Name = newName;
                foreach (var k in t.Constraints) k.Columns = k.Columns.Select(c => c.Equals(old, StringComparison.OrdinalIgnoreCase) ? newName : c).ToList();
                foreach (var i in t.Indexes) i.Columns = i.Columns.Select(c => c.Equals(old, StringComparison.OrdinalIgnoreCase) ? newName : c).ToList();
                var fill = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [newName] = Sql.Q(old) };
                Atomic(db, () => { Rebuild(db, o.Table, t, fill); CatalogWriter.SaveTable(Conn, db, t, false); });
                Atomic(db, () => RebuildForeignKeyTriggers(db));
                return;
            }
            {
                var (db, schema) = TargetDb(parts);
                var o = db.Resolve(new ObjectName { Schema = schema, Name = parts.Name }) ?? throw new TsqlException(15225, 11, 1, $"No item by the name of '{objName}' could be found in the current database '{db.Name}', given that @itemtype was input as '(null)'.");
                if (o.Type != "U") throw new TsqlException(8624, 16, 1, "sp_rename of this kind of object is not supported by the stand-in.");
                var t = Copy(o.Table);
                t.Name = newName;
                string newSqlite = schema + "." + newName;
                Atomic(db, () =>
                {
                    RunSql($"ALTER TABLE {o.Table.Quoted} RENAME TO {Sql.Q(newSqlite)}");
                    RunSql($"UPDATE {Sql.Q(db.Alias)}.sqlite_sequence SET name = @n WHERE name = @o", new Dictionary<string, object> { ["@n"] = newSqlite, ["@o"] = o.Table.SqliteName });
                    CatalogWriter.SaveTable(Conn, db, t, false);
                });
                Atomic(db, () => RebuildForeignKeyTriggers(db));
            }
        }
    }
}

// Part of a stand-in for SQL Server, used because no SQL Server can run on this machine.
// A recursive-descent parser for the T-SQL subset the stand-in runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SqlServerStandIn
{
    sealed class Parser
    {
        readonly List<Token> toks;
        readonly string text;
        int p;

        static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT","FROM","WHERE","GROUP","ORDER","HAVING","UNION","EXCEPT","INTERSECT","JOIN","INNER","LEFT","RIGHT","FULL",
            "CROSS","OUTER","ON","AS","AND","OR","NOT","IN","IS","NULL","LIKE","BETWEEN","EXISTS","CASE","WHEN","THEN","ELSE","END",
            "INSERT","UPDATE","DELETE","SET","DECLARE","IF","WHILE","BEGIN","RETURN","EXEC","EXECUTE","INTO","VALUES","WITH",
            "OPTION","FOR","BREAK","CONTINUE","COMMIT","ROLLBACK","SAVE","PRINT","RAISERROR","THROW","USE","CREATE","ALTER","DROP",
            "TRUNCATE","MERGE","OUTPUT","GOTO","WAITFOR","DEALLOCATE","OPEN","CLOSE","FETCH","TOP","DISTINCT","ALL","APPLY","PIVOT",
            "UNPIVOT","COLLATE","ESCAPE","KILL","GRANT","DENY","REVOKE","DBCC","BACKUP","RESTORE","CHECKPOINT","USING","OFFSET","BY","ORDER",
            "RECONFIGURE"
        };

        static readonly HashSet<string> StatementStart = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT","INSERT","UPDATE","DELETE","DECLARE","SET","IF","WHILE","BEGIN","END","RETURN","EXEC","EXECUTE","COMMIT",
            "ROLLBACK","SAVE","PRINT","RAISERROR","THROW","USE","CREATE","ALTER","DROP","TRUNCATE","MERGE","WITH","BREAK",
            "CONTINUE","ELSE","WAITFOR","KILL","GRANT","DENY","REVOKE","GOTO","OPEN","CLOSE","FETCH","DEALLOCATE","DBCC",
            "RECONFIGURE","BACKUP"
        };

        public Parser(string sql)
        {
            text = sql;
            toks = Lexer.Tokenize(sql);
        }

        // ---------------- token helpers ----------------
        Token Cur => toks[p];
        Token PeekTok(int k = 1) => toks[Math.Min(p + k, toks.Count - 1)];
        bool At(string w) => Cur.Is(w);
        bool AtEnd => Cur.Kind == Tok.End;
        Token Next() => toks[p < toks.Count - 1 ? p++ : p];
        bool Accept(string w) { if (At(w)) { p++; return true; } return false; }
        void Expect(string w) { if (!Accept(w)) throw Error(); }

        TsqlException Error(string hint = null)
        {
            var t = Cur;
            string msg = t.Kind == Tok.End ? "Incorrect syntax near the end of the batch." : $"Incorrect syntax near '{t.Text}'.";
            // The hint goes into the message in parentheses. SQL Server's error 102 text names
            // only the token near the error.
            if (hint != null) msg += " (" + hint + ")";
            return new TsqlException(102, 15, 1, msg) { Line = t.Line };
        }

        bool IsIdent(Token t) => t.Kind == Tok.QuotedIdent || (t.Kind == Tok.Ident && !Reserved.Contains(t.Text));
        bool AtIdent => IsIdent(Cur);
        bool AtAnyIdent => Cur.Kind == Tok.Ident || Cur.Kind == Tok.QuotedIdent;

        string Ident()
        {
            if (Cur.Kind == Tok.Ident || Cur.Kind == Tok.QuotedIdent) return Next().Text;
            throw Error();
        }

        bool AtStatementEnd => AtEnd || At(";") || (Cur.Kind == Tok.Ident && StatementStart.Contains(Cur.Text));

        string TextBetween(int fromTok, int toTok) =>
            text.Substring(toks[fromTok].Pos, toks[Math.Max(fromTok, toTok - 1)].EndPos - toks[fromTok].Pos);

        // ---------------- batch ----------------
        public List<Stmt> ParseBatch()
        {
            var list = new List<Stmt>();
            bool first = true;
            while (true)
            {
                while (Accept(";")) { }
                if (AtEnd) break;
                if (first && AtAnyIdent && !StatementStart.Contains(Cur.Text) && !At("SELECT") && !At("("))
                    list.Add(ParseExecBody(new ExecStmt { Line = Cur.Line }));
                else
                    list.Add(ParseStatement());
                first = false;
            }
            return list;
        }

        Stmt ParseStatement()
        {
            while (Accept(";")) { }
            var t = Cur;
            Stmt s = ParseStatementInner();
            s.Line = t.Line;
            return s;
        }

        Stmt ParseStatementInner()
        {
            var t = Cur;
            if (t.Kind == Tok.Op && t.Text == "(") return ParseSelect();
            if (t.Kind != Tok.Ident) throw Error();
            switch (t.Text.ToUpperInvariant())
            {
                case "WITH":
                {
                    var ctes = ParseCtes();
                    if (At("SELECT") || At("(")) { var s = ParseSelect(); s.With = ctes; return s; }
                    if (At("INSERT")) { var s = ParseInsert(); s.With = ctes; return s; }
                    if (At("UPDATE")) { var s = ParseUpdate(); s.With = ctes; return s; }
                    if (At("DELETE")) { var s = ParseDelete(); s.With = ctes; return s; }
                    if (At("MERGE")) { var s = ParseMerge(); s.With = ctes; return s; }
                    throw Error();
                }
                case "SELECT": return ParseSelect();
                case "INSERT": return ParseInsert();
                case "UPDATE": return ParseUpdate();
                case "DELETE": return ParseDelete();
                case "MERGE": return ParseMerge();
                case "TRUNCATE": Next(); Expect("TABLE"); return new TruncateStmt { Table = ParseObjectName() };
                case "DECLARE": return ParseDeclare();
                case "SET": return ParseSet();
                case "IF":
                {
                    Next();
                    var s = new IfStmt { Cond = ParseExpr() };
                    s.Then = ParseStatement();
                    while (Accept(";")) { }
                    if (Accept("ELSE")) s.Else = ParseStatement();
                    return s;
                }
                case "WHILE":
                {
                    Next();
                    var s = new WhileStmt { Cond = ParseExpr() };
                    s.Body = ParseStatement();
                    return s;
                }
                case "BEGIN": return ParseBegin();
                case "BREAK": Next(); return new BreakStmt();
                case "CONTINUE": Next(); return new ContinueStmt();
                case "RETURN":
                {
                    Next();
                    var s = new ReturnStmt();
                    if (!AtStatementEnd) s.Value = ParseExpr();
                    return s;
                }
                case "COMMIT": case "ROLLBACK":
                {
                    Next();
                    var s = new TranStmt { Action = t.Text.ToUpperInvariant() };
                    if (Accept("TRAN") || Accept("TRANSACTION") || Accept("WORK"))
                        if (Cur.Kind == Tok.Variable || AtIdent) s.Name = Next().Text;
                    return s;
                }
                case "SAVE":
                {
                    Next();
                    if (!Accept("TRAN")) Expect("TRANSACTION");
                    return new TranStmt { Action = "SAVE", Name = Next().Text };
                }
                case "RAISERROR": return ParseRaiserror();
                case "THROW":
                {
                    Next();
                    var s = new ThrowStmt();
                    if (!AtStatementEnd)
                    {
                        s.Number = ParseExpr(); Expect(","); s.Message = ParseExpr(); Expect(","); s.State = ParseExpr();
                    }
                    return s;
                }
                case "PRINT": Next(); return new PrintStmt { Value = ParseExpr() };
                case "EXEC": case "EXECUTE": return ParseExec();
                case "USE": Next(); return new UseStmt { Database = Ident() };
                case "CREATE": case "ALTER": return ParseCreateOrAlter();
                case "DROP": return ParseDrop();
                case "WAITFOR":
                {
                    Next();
                    bool delay = Accept("DELAY");
                    if (!delay) Expect("TIME");
                    return new WaitforStmt { Delay = delay, Time = ParseExpr() };
                }
                case "KILL": Next(); return new KillStmt { Spid = ParseExpr() };
                case "DBCC":
                {
                    Next();
                    var s = new DbccStmt { Command = Next().Text.ToUpperInvariant() };
                    if (Accept("("))
                    {
                        if (!At(")"))
                            do s.Args.Add(AtAnyIdent && (PeekTok().Is(",") || PeekTok().Is(")")) ? new Literal { Value = Next().Text, Type = SqlType.NVarChar(128) } : ParseExpr());
                            while (Accept(","));
                        Expect(")");
                    }
                    if (Accept("WITH")) do s.Options.Add(Next().Text.ToUpperInvariant()); while (Accept(","));
                    return s;
                }
                case "RECONFIGURE": Next(); if (Accept("WITH")) Expect("OVERRIDE"); return new ReconfigureStmt();
                case "BACKUP":
                {
                    Next();
                    var s = new BackupStmt { Log = Accept("LOG") };
                    if (!s.Log) Expect("DATABASE");
                    s.Database = Cur.Kind == Tok.Variable ? ParseExpr() : new Literal { Value = Ident(), Type = SqlType.NVarChar(128) };
                    // Only a single DISK device is read, and the values after = in the WITH
                    // options below are parsed and dropped. SQL Server also takes TO URL, TO TAPE
                    // and a comma-separated list of devices, and it uses option values such as
                    // NAME or STATS.
                    Expect("TO"); Expect("DISK"); Expect("=");
                    s.Disk = ParseExpr();
                    if (Accept("WITH")) do { s.Options.Add(Next().Text.ToUpperInvariant()); if (Accept("=")) ParseExpr(); } while (Accept(","));
                    return s;
                }
                case "GRANT": case "DENY": case "REVOKE": return ParseGrant();
                // Statements not listed here raise error 102, among them OPEN, FETCH, CLOSE and
                // DEALLOCATE, GOTO and its labels, CHECKPOINT and RESTORE; SQL Server runs all of
                // them. At the start of a batch, ParseBatch instead takes a word outside
                // StatementStart, such as RESTORE, as a procedure name.
                default:
                    throw Error();
            }
        }

        Stmt ParseBegin()
        {
            Next();
            if (Accept("TRY"))
            {
                var s = new TryCatchStmt { Try = ParseBlockUntil("END") };
                Expect("END"); Expect("TRY");
                while (Accept(";")) { }
                Expect("BEGIN"); Expect("CATCH");
                s.Catch = ParseBlockUntil("END");
                Expect("END"); Expect("CATCH");
                return s;
            }
            // DISTRIBUTED is dropped, so the statement is a plain BEGIN TRAN. SQL Server starts a
            // distributed transaction coordinated by MS DTC.
            if (Accept("DISTRIBUTED")) { }
            if (Accept("TRAN") || Accept("TRANSACTION"))
            {
                var s = new TranStmt { Action = "BEGIN" };
                if (Cur.Kind == Tok.Variable || AtIdent) s.Name = Next().Text;
                if (Accept("WITH")) { Expect("MARK"); if (Cur.Kind == Tok.String) Next(); }
                return s;
            }
            var b = ParseBlockUntil("END");
            Expect("END");
            return b;
        }

        BlockStmt ParseBlockUntil(string end)
        {
            var b = new BlockStmt { Line = Cur.Line };
            while (true)
            {
                while (Accept(";")) { }
                if (At(end) || AtEnd) break;
                b.Body.Add(ParseStatement());
            }
            return b;
        }

        // ---------------- names and types ----------------
        ObjectName ParseObjectName()
        {
            var parts = new List<string>();
            if (Cur.Kind == Tok.Variable) return new ObjectName { Name = Next().Text };
            parts.Add(Ident());
            while (At(".") )
            {
                Next();
                if (At(".")) { parts.Add(null); continue; }
                parts.Add(Ident());
            }
            return MakeName(parts);
        }

        static ObjectName MakeName(List<string> parts)
        {
            var n = new ObjectName { Name = parts[parts.Count - 1] };
            if (parts.Count >= 2) n.Schema = parts[parts.Count - 2];
            if (parts.Count >= 3) n.Database = parts[parts.Count - 3];
            if (string.IsNullOrEmpty(n.Schema)) n.Schema = null;
            return n;
        }

        public SqlType ParseTypeOnly() => ParseType();
        public ObjectName ParseObjectNameOnly() => ParseObjectName();

        SqlType ParseType()
        {
            string name = Ident();
            if (At(".")) { Next(); name = Ident(); }   // sys.sysname and the like
            var args = new List<int>();
            if (At("("))
            {
                Next();
                do
                {
                    if (Accept("MAX")) args.Add(-1);
                    else if (Cur.Kind == Tok.Number) args.Add(int.Parse(Next().Text, CultureInfo.InvariantCulture));
                    else throw Error();
                } while (Accept(","));
                Expect(")");
            }
            if (name.Equals("double", StringComparison.OrdinalIgnoreCase) && Accept("PRECISION")) name = "float";
            // VARYING is dropped, and it is read only after any length. So char varying(10), which
            // SQL Server takes as varchar(10), yields a char type here and leaves (10) unread,
            // which then fails to parse.
            if (Accept("VARYING")) { }
            var t = SqlType.Parse(name, args.ToArray());
            // The message always says #1. SQL Server numbers the column, parameter or variable
            // whose type it cannot find.
            if (t == null) throw new TsqlException(2715, 16, 6, $"Column, parameter, or variable #1: Cannot find data type {name}.");
            return t;
        }

        // ---------------- expressions ----------------
        public Expr ParseExpr() => ParseOr();

        Expr ParseOr()
        {
            var l = ParseAnd();
            while (At("OR")) { int line = Next().Line; l = new Binary { Op = "OR", Left = l, Right = ParseAnd(), Line = line }; }
            return l;
        }

        Expr ParseAnd()
        {
            var l = ParseNot();
            while (At("AND")) { int line = Next().Line; l = new Binary { Op = "AND", Left = l, Right = ParseNot(), Line = line }; }
            return l;
        }

        Expr ParseNot()
        {
            if (At("NOT")) { int line = Next().Line; return new Unary { Op = "NOT", Operand = ParseNot(), Line = line }; }
            return ParsePredicate();
        }

        Expr ParsePredicate()
        {
            int line = Cur.Line;
            if (At("EXISTS"))
            {
                Next(); Expect("(");
                var q = ParseSelect(); Expect(")");
                return new ExistsExpr { Query = q, Line = line };
            }
            var l = ParseAdditive();
            while (true)
            {
                var t = Cur;
                if (t.Kind == Tok.Op && (t.Text == "=" || t.Text == "<>" || t.Text == "!=" || t.Text == "<" || t.Text == ">" ||
                                         t.Text == "<=" || t.Text == ">=" || t.Text == "!<" || t.Text == "!>"))
                {
                    Next();
                    string op = t.Text == "!=" ? "<>" : t.Text == "!<" ? ">=" : t.Text == "!>" ? "<=" : t.Text;
                    if (At("ALL") || At("ANY") || At("SOME"))
                    {
                        string q = Next().Text.ToUpperInvariant();
                        Expect("(");
                        var sub = ParseSelect(); Expect(")");
                        // x op ANY(q) / ALL(q) rewritten with EXISTS
                        l = new FuncCall { Name = new ObjectName { Name = "$" + q }, Args = { l, new Literal { Value = op }, new SubqueryExpr { Query = sub } }, Line = t.Line };
                        continue;
                    }
                    l = new Binary { Op = op, Left = l, Right = ParseAdditive(), Line = t.Line };
                    continue;
                }
                if (At("IS"))
                {
                    Next();
                    bool not = Accept("NOT");
                    Expect("NULL");
                    l = new IsNullExpr { Operand = l, Not = not, Line = t.Line };
                    continue;
                }
                bool negate = false;
                if (At("NOT") && (PeekTok().Is("LIKE") || PeekTok().Is("IN") || PeekTok().Is("BETWEEN"))) { Next(); negate = true; }
                if (Accept("LIKE"))
                {
                    var e = new LikeExpr { Operand = l, Pattern = ParseAdditive(), Not = negate, Line = t.Line };
                    if (Accept("ESCAPE")) e.Escape = ParseAdditive();
                    l = e;
                    continue;
                }
                if (Accept("BETWEEN"))
                {
                    var e = new BetweenExpr { Operand = l, Low = ParseAdditive(), Not = negate, Line = t.Line };
                    Expect("AND");
                    e.High = ParseAdditive();
                    l = e;
                    continue;
                }
                if (Accept("IN"))
                {
                    Expect("(");
                    var e = new InExpr { Operand = l, Not = negate, Line = t.Line };
                    if (At("SELECT") || At("WITH")) e.Query = ParseSelect();
                    else { e.List = new List<Expr>(); do e.List.Add(ParseExpr()); while (Accept(",")); }
                    Expect(")");
                    l = e;
                    continue;
                }
                if (negate) throw Error();
                return l;
            }
        }

        Expr ParseAdditive()
        {
            var l = ParseMultiplicative();
            while (Cur.Kind == Tok.Op && (Cur.Text == "+" || Cur.Text == "-" || Cur.Text == "&" || Cur.Text == "|" || Cur.Text == "^"))
            {
                var t = Next();
                l = new Binary { Op = t.Text, Left = l, Right = ParseMultiplicative(), Line = t.Line };
            }
            return l;
        }

        Expr ParseMultiplicative()
        {
            var l = ParseUnary();
            while (Cur.Kind == Tok.Op && (Cur.Text == "*" || Cur.Text == "/" || Cur.Text == "%"))
            {
                var t = Next();
                l = new Binary { Op = t.Text, Left = l, Right = ParseUnary(), Line = t.Line };
            }
            return l;
        }

        Expr ParseUnary()
        {
            if (Cur.Kind == Tok.Op && (Cur.Text == "-" || Cur.Text == "+" || Cur.Text == "~"))
            {
                var t = Next();
                var operand = ParseUnary();
                if (t.Text == "-" && operand is Literal lit && lit.Value != null)
                {
                    switch (lit.Value)
                    {
                        case int i: return new Literal { Value = -i, Type = lit.Type, Line = t.Line };
                        case long l: return new Literal { Value = -l, Type = lit.Type, Line = t.Line };
                        case decimal d: return new Literal { Value = -d, Type = lit.Type, Line = t.Line };
                        case double d: return new Literal { Value = -d, Type = lit.Type, Line = t.Line };
                    }
                }
                if (t.Text == "+") return operand;
                return new Unary { Op = t.Text, Operand = operand, Line = t.Line };
            }
            return ParsePostfix(ParsePrimary());
        }

        Expr ParsePostfix(Expr e)
        {
            while (true)
            {
                // COLLATE and its collation name are dropped, here and in column definitions. SQL
                // Server uses the collation when comparing and sorting the value or column.
                if (At("COLLATE")) { Next(); Ident(); continue; }
                if (At(".") && (e is VarRef || e is MethodCall || e is SubqueryExpr) && PeekTok().Kind == Tok.Ident && PeekTok(2).Is("("))
                {
                    Next();
                    var m = new MethodCall { Target = e, Method = Next().Text.ToLowerInvariant(), Line = Cur.Line };
                    Expect("(");
                    if (!At(")")) do m.Args.Add(ParseExpr()); while (Accept(","));
                    Expect(")");
                    e = m;
                    continue;
                }
                return e;
            }
        }

        static readonly HashSet<string> DateParts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "DATEADD", "DATEDIFF", "DATEDIFF_BIG", "DATEPART", "DATENAME", "DATETRUNC" };
        static readonly HashSet<string> XmlMethods = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "value", "query", "exist", "nodes", "modify" };

        Expr ParsePrimary()
        {
            var t = Cur;
            int line = t.Line;
            switch (t.Kind)
            {
                case Tok.Number:
                    Next();
                    return NumberLiteral(t.Text, line);
                case Tok.String:
                    Next();
                    return new Literal { Value = t.Text, Type = t.Unicode ? SqlType.NVarChar(Math.Max(1, t.Text.Length)) : SqlType.VarChar(Math.Max(1, t.Text.Length)), Line = line };
                case Tok.Binary:
                {
                    Next();
                    string h = t.Text.Length % 2 == 1 ? "0" + t.Text : t.Text;
                    var b = new byte[h.Length / 2];
                    for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(h.Substring(i * 2, 2), 16);
                    return new Literal { Value = b, Type = new SqlType(TypeKind.VarBinary, Math.Max(1, b.Length)), Line = line };
                }
                case Tok.Variable: Next(); return new VarRef { Name = t.Text, Line = line };
                case Tok.SysVariable: Next(); return new GlobalVar { Name = t.Text.ToUpperInvariant(), Line = line };
                case Tok.Op:
                    if (t.Text == "(")
                    {
                        Next();
                        if (At("SELECT") || At("WITH"))
                        {
                            var q = ParseSelect();
                            Expect(")");
                            return new SubqueryExpr { Query = q, Line = line };
                        }
                        var e = ParseExpr();
                        Expect(")");
                        return e;
                    }
                    if (t.Text == "*") { Next(); return new Star { Line = line }; }
                    throw Error();
            }
            if (t.Kind == Tok.Ident)
            {
                string u = t.Text.ToUpperInvariant();
                switch (u)
                {
                    case "NULL": Next(); return new Literal { Value = null, Type = SqlType.Null, Line = line };
                    case "CASE": return ParseCase();
                    case "CAST": case "TRY_CAST":
                    {
                        Next(); Expect("(");
                        var e = new CastExpr { Operand = ParseExpr(), Try = u == "TRY_CAST", Line = line };
                        Expect("AS");
                        e.Type = ParseType();
                        Expect(")");
                        return e;
                    }
                    case "CONVERT": case "TRY_CONVERT":
                    {
                        if (!PeekTok().Is("(")) break;
                        Next(); Expect("(");
                        var e = new CastExpr { Type = ParseType(), Try = u == "TRY_CONVERT", Line = line };
                        Expect(",");
                        e.Operand = ParseExpr();
                        if (Accept(",")) e.Style = ParseExpr();
                        Expect(")");
                        return e;
                    }
                    case "CURRENT_TIMESTAMP": Next(); return new FuncCall { Name = new ObjectName { Name = "GETDATE" }, Line = line };
                    case "CURRENT_USER": case "SESSION_USER": case "USER":
                        if (PeekTok().Is("(")) break;
                        Next(); return new FuncCall { Name = new ObjectName { Name = "USER_NAME" }, Line = line };
                    case "SYSTEM_USER": Next(); return new FuncCall { Name = new ObjectName { Name = "SUSER_SNAME" }, Line = line };
                }
            }
            if (t.Kind == Tok.Ident || t.Kind == Tok.QuotedIdent)
            {
                var parts = new List<string> { Next().Text };
                while (At(".") && (PeekTok().Kind == Tok.Ident || PeekTok().Kind == Tok.QuotedIdent || PeekTok().Is("*") || PeekTok().Is(".")))
                {
                    Next();
                    if (At("*")) { Next(); return new Star { Qualifier = parts, Line = line }; }
                    if (At(".")) { parts.Add(null); continue; }
                    parts.Add(Next().Text);
                }
                if (At("("))
                {
                    string last = parts[parts.Count - 1];
                    if (parts.Count >= 2 && XmlMethods.Contains(last))
                    {
                        var target = new ColumnRef { Parts = parts.Take(parts.Count - 1).ToList(), Line = line };
                        var m = new MethodCall { Target = target, Method = last.ToLowerInvariant(), Line = line };
                        Next();
                        if (!At(")")) do m.Args.Add(ParseExpr()); while (Accept(","));
                        Expect(")");
                        return ParsePostfix(m);
                    }
                    return ParseFunctionCall(MakeName(parts), line);
                }
                return new ColumnRef { Parts = parts, Line = line };
            }
            throw Error();
        }

        static Expr NumberLiteral(string s, int line)
        {
            var inv = CultureInfo.InvariantCulture;
            if (s.IndexOfAny(new[] { 'e', 'E' }) >= 0)
                return new Literal { Value = double.Parse(s, inv), Type = SqlType.Float, Line = line };
            if (s.Contains("."))
            {
                decimal d = decimal.Parse(s, inv);
                int scale = s.Length - s.IndexOf('.') - 1;
                int prec = Math.Max(scale, s.Replace(".", "").TrimStart('0').Length);
                return new Literal { Value = d, Type = new SqlType(TypeKind.Decimal, 0, (byte)Math.Max(1, prec), (byte)scale), Line = line };
            }
            if (int.TryParse(s, NumberStyles.None, inv, out int i)) return new Literal { Value = i, Type = SqlType.Int, Line = line };
            // An integer literal with more digits than System.Decimal holds, about 29, throws
            // OverflowException here. SQL Server takes numeric constants of up to 38 digits.
            decimal big = decimal.Parse(s, inv);
            return new Literal { Value = big, Type = new SqlType(TypeKind.Decimal, 0, (byte)Math.Min(38, s.Length), 0), Line = line };
        }

        Expr ParseFunctionCall(ObjectName name, int line)
        {
            var f = new FuncCall { Name = name, Line = line };
            Expect("(");
            if (name.Schema == null && DateParts.Contains(name.Name))
            {
                f.DatePart = Ident().ToLowerInvariant();
                if (!At(")")) Expect(",");
            }
            if (At("*")) { Next(); f.StarArg = true; }
            else if (!At(")"))
            {
                if (Accept("DISTINCT")) f.Distinct = true;
                else Accept("ALL");
                do f.Args.Add(ParseExpr()); while (Accept(","));
            }
            Expect(")");
            // The WITHIN GROUP ordering is parsed and dropped, and nothing of it is kept on the
            // call. SQL Server uses it, for instance to order the values STRING_AGG joins.
            if (At("WITHIN")) { Next(); Expect("GROUP"); Expect("("); Expect("ORDER"); Expect("BY"); ParseOrderList(); Expect(")"); }
            if (At("OVER"))
            {
                Next(); Expect("(");
                f.Over = new OverClause();
                if (Accept("PARTITION")) { Expect("BY"); do f.Over.PartitionBy.Add(ParseExpr()); while (Accept(",")); }
                if (Accept("ORDER")) { Expect("BY"); f.Over.OrderBy = ParseOrderList(); }
                if (At("ROWS") || At("RANGE")) throw Error("window frames are not supported by the stand-in");
                Expect(")");
            }
            return f;
        }

        Expr ParseCase()
        {
            var c = new CaseExpr { Line = Cur.Line };
            Expect("CASE");
            if (!At("WHEN")) c.Operand = ParseExpr();
            while (Accept("WHEN"))
            {
                var w = ParseExpr();
                Expect("THEN");
                c.Whens.Add((w, ParseExpr()));
            }
            if (Accept("ELSE")) c.Else = ParseExpr();
            Expect("END");
            return c;
        }

        List<OrderItem> ParseOrderList()
        {
            var list = new List<OrderItem>();
            do
            {
                var o = new OrderItem { Expr = ParseExpr() };
                if (Accept("DESC")) o.Desc = true; else Accept("ASC");
                list.Add(o);
            } while (Accept(","));
            return list;
        }

        // ---------------- SELECT ----------------
        List<Cte> ParseCtes()
        {
            Expect("WITH");
            var list = new List<Cte>();
            do
            {
                var c = new Cte { Name = Ident() };
                if (At("(")) c.Columns = ParseIdentList();
                Expect("AS"); Expect("(");
                c.Query = ParseSelect();
                Expect(")");
                list.Add(c);
            } while (Accept(","));
            return list;
        }

        List<string> ParseIdentList()
        {
            Expect("(");
            var l = new List<string>();
            do l.Add(Ident()); while (Accept(","));
            Expect(")");
            return l;
        }

        public SelectStmt ParseSelect()
        {
            var s = new SelectStmt { Line = Cur.Line };
            if (At("WITH")) s.With = ParseCtes();
            s.Query = ParseQueryExpr(s);
            // ORDER BY and OFFSET are accepted wherever ParseSelect is called, including
            // subqueries, derived tables, CTEs and views without TOP, and OFFSET is accepted even
            // with no ORDER BY. SQL Server rejects ORDER BY in those places unless TOP, OFFSET or
            // FOR XML is given, and it requires ORDER BY for OFFSET.
            if (Accept("ORDER")) { Expect("BY"); s.OrderBy = ParseOrderList(); }
            if (Accept("OFFSET"))
            {
                s.Offset = ParseExpr();
                if (!Accept("ROWS")) Expect("ROW");
                if (Accept("FETCH"))
                {
                    if (!Accept("NEXT")) Expect("FIRST");
                    s.Fetch = ParseExpr();
                    if (!Accept("ROWS")) Expect("ROW");
                    Expect("ONLY");
                }
            }
            // Only FOR XML is read here. FOR JSON, which SQL Server supports, is left for the next
            // statement, where FOR fails to parse.
            if (At("FOR") && PeekTok().Is("XML"))
            {
                Next(); Next();
                var x = new ForXml { Mode = Ident().ToUpperInvariant() };
                if (Accept("(")) { x.ElementName = Next().Text; Expect(")"); }
                // Only TYPE, ROOT and ELEMENTS are accepted as options. SQL Server also takes
                // forms such as ELEMENTS XSINIL, BINARY BASE64 and XMLSCHEMA, which fail to parse
                // here.
                while (Accept(","))
                {
                    if (Accept("TYPE")) x.Type = true;
                    else if (Accept("ROOT")) { x.Root = "root"; if (Accept("(")) { x.Root = Next().Text; Expect(")"); } }
                    else if (Accept("ELEMENTS")) x.Elements = true;
                    else throw Error();
                }
                s.ForXml = x;
            }
            // Query hints in OPTION (...) are skipped, and nothing of them is kept on the
            // statement. SQL Server applies them; for example, OPTION (MAXRECURSION 0) lifts the
            // recursion limit of a CTE.
            if (At("OPTION") && PeekTok().Is("(")) { Next(); SkipParens(); }
            return s;
        }

        QueryExpr ParseQueryExpr(SelectStmt owner)
        {
            var l = ParseQueryTerm(owner);
            while (At("UNION") || At("EXCEPT") || At("INTERSECT"))
            {
                string op = Next().Text.ToUpperInvariant();
                bool all = Accept("ALL");
                // All three set operators share one level and group from the left, so A UNION B
                // INTERSECT C is read as (A UNION B) INTERSECT C. SQL Server gives INTERSECT
                // precedence and evaluates A UNION (B INTERSECT C).
                l = new SetOpQuery { Left = l, Op = op, All = all, Right = ParseQueryTerm(owner) };
            }
            return l;
        }

        QueryExpr ParseQueryTerm(SelectStmt owner)
        {
            if (At("("))
            {
                Next();
                var inner = ParseQueryExpr(owner);
                Expect(")");
                return inner;
            }
            Expect("SELECT");
            var q = new QuerySpec();
            if (Accept("DISTINCT")) q.Distinct = true; else Accept("ALL");
            if (Accept("TOP"))
            {
                if (At("(")) { Next(); q.Top = ParseExpr(); Expect(")"); }
                else q.Top = ParsePrimary();
                if (Accept("PERCENT")) q.TopPercent = true;
                // WITH TIES is dropped and not recorded on the query. SQL Server also returns
                // every row that ties with the last one in ORDER BY order.
                if (At("WITH") && PeekTok().Is("TIES")) { Next(); Next(); }
            }
            do q.Items.Add(ParseSelectItem()); while (Accept(","));
            if (Accept("INTO")) owner.Into = ParseObjectName();
            if (Accept("FROM")) q.From = ParseFromList();
            if (Accept("WHERE")) q.Where = ParseExpr();
            if (Accept("GROUP")) { Expect("BY"); do q.GroupBy.Add(ParseExpr()); while (Accept(",")); }
            if (Accept("HAVING")) q.Having = ParseExpr();
            return q;
        }

        SelectItem ParseSelectItem()
        {
            var it = new SelectItem();
            if (Cur.Kind == Tok.Variable && PeekTok().Kind == Tok.Op &&
                (PeekTok().Text == "=" || (PeekTok().Text.Length == 2 && PeekTok().Text[1] == '=' && PeekTok().Text != "<=" && PeekTok().Text != ">=" && PeekTok().Text != "!=")))
            {
                it.AssignVar = Next().Text;
                it.AssignOp = Next().Text;
                it.Expr = ParseExpr();
                return it;
            }
            if ((Cur.Kind == Tok.Ident || Cur.Kind == Tok.QuotedIdent || Cur.Kind == Tok.String) && PeekTok().Kind == Tok.Op && PeekTok().Text == "="
                && !(Cur.Kind == Tok.Ident && Reserved.Contains(Cur.Text)))
            {
                it.Alias = Next().Text;
                Next();
                it.Expr = ParseExpr();
                return it;
            }
            it.Expr = ParseExpr();
            if (Accept("AS")) it.Alias = Cur.Kind == Tok.String ? Next().Text : Ident();
            else if (AtIdent || Cur.Kind == Tok.String) it.Alias = Next().Text;
            return it;
        }

        List<TableSource> ParseFromList()
        {
            var list = new List<TableSource>();
            do list.Add(ParseJoinedSource()); while (Accept(","));
            return list;
        }

        TableSource ParseJoinedSource()
        {
            var l = ParseTableSource();
            while (true)
            {
                string kind = null;
                if (At("JOIN")) kind = "INNER";
                else if (At("INNER")) { Next(); kind = "INNER"; }
                else if (At("LEFT") || At("RIGHT") || At("FULL")) { kind = Next().Text.ToUpperInvariant(); Accept("OUTER"); }
                else if (At("CROSS") && PeekTok().Is("JOIN")) { Next(); kind = "CROSS"; }
                else if (At("CROSS") && PeekTok().Is("APPLY")) { Next(); Next(); kind = "CROSSAPPLY"; }
                else if (At("OUTER") && PeekTok().Is("APPLY")) { Next(); Next(); kind = "OUTERAPPLY"; }
                if (kind == null) return l;
                if (kind != "CROSSAPPLY" && kind != "OUTERAPPLY")
                {
                    // A join hint is dropped. SQL Server uses the named LOOP, HASH, MERGE or
                    // REMOTE join and also enforces the join order.
                    if (At("LOOP") || At("HASH") || At("MERGE") || At("REMOTE")) Next();
                    Expect("JOIN");
                }
                var j = new JoinSource { Left = l, Kind = kind, Right = ParseTableSource() };
                if (kind == "INNER" || kind == "LEFT" || kind == "RIGHT" || kind == "FULL") { Expect("ON"); j.On = ParseExpr(); }
                l = j;
            }
        }

        TableSource ParseTableSource()
        {
            TableSource src;
            if (At("("))
            {
                Next();
                if (At("SELECT") || At("WITH"))
                {
                    var d = new DerivedTable { Query = ParseSelect() };
                    Expect(")");
                    src = d;
                    d.Alias = ParseAlias();
                    if (At("(")) d.ColumnAliases = ParseIdentList();
                    return src;
                }
                if (At("VALUES"))
                {
                    Next();
                    var v = new ValuesTable { Rows = ParseValueRows() };
                    Expect(")");
                    v.Alias = ParseAlias();
                    if (At("(")) v.ColumnAliases = ParseIdentList();
                    return v;
                }
                var inner = ParseJoinedSource();
                Expect(")");
                return inner;
            }
            int line = Cur.Line;
            if (Cur.Kind == Tok.Variable)
            {
                var name = Next().Text;
                if (At(".") && PeekTok().Is("nodes"))
                {
                    Next(); Next();
                    return ParseNodes(new VarRef { Name = name, Line = line });
                }
                src = new TableRef { Name = new ObjectName { Name = name } };
            }
            else
            {
                var parts = new List<string> { Ident() };
                while (At(".")) { Next(); if (At(".")) { parts.Add(null); continue; } parts.Add(Ident()); }
                if (At("("))
                {
                    if (parts.Count >= 2 && parts[parts.Count - 1].Equals("nodes", StringComparison.OrdinalIgnoreCase))
                        return ParseNodes(new ColumnRef { Parts = parts.Take(parts.Count - 1).ToList(), Line = line });
                    var call = (FuncCall)ParseFunctionCall(MakeName(parts), line);
                    src = new FuncTable { Call = call };
                }
                else src = new TableRef { Name = MakeName(parts) };
            }
            // Table hints are dropped: a WITH (...) list of any content, or a bare parenthesized
            // list starting with one of the nine words in SkipTableHints. SQL Server applies them;
            // for example, READPAST skips locked rows.
            SkipTableHints();
            src.Alias = ParseAlias();
            SkipTableHints();
            return src;
        }

        TableSource ParseNodes(Expr xml)
        {
            Expect("(");
            if (Cur.Kind != Tok.String) throw Error();
            var n = new NodesTable { Xml = xml, XPath = Next().Text };
            Expect(")");
            n.Alias = ParseAlias();
            if (n.Alias == null) throw Error();
            var cols = ParseIdentList();
            n.ColumnName = cols[0];
            return n;
        }

        void SkipTableHints()
        {
            if (At("WITH") && PeekTok().Is("(")) { Next(); SkipParens(); }
            else if (At("(") && (PeekTok().Is("NOLOCK") || PeekTok().Is("READPAST") || PeekTok().Is("UPDLOCK") || PeekTok().Is("ROWLOCK") || PeekTok().Is("HOLDLOCK") || PeekTok().Is("TABLOCK") || PeekTok().Is("TABLOCKX") || PeekTok().Is("READUNCOMMITTED") || PeekTok().Is("XLOCK")))
                SkipParens();
        }

        void SkipParens()
        {
            Expect("(");
            int depth = 1;
            while (depth > 0 && !AtEnd)
            {
                if (At("(")) depth++;
                else if (At(")")) depth--;
                Next();
            }
        }

        string ParseAlias()
        {
            if (Accept("AS")) return Ident();
            if (AtIdent) return Next().Text;
            return null;
        }

        List<List<Expr>> ParseValueRows()
        {
            var rows = new List<List<Expr>>();
            do
            {
                Expect("(");
                var row = new List<Expr>();
                do row.Add(At("DEFAULT") ? (Expr)new FuncCall { Name = new ObjectName { Name = "$DEFAULT" }, Line = Next().Line } : ParseExpr()); while (Accept(","));
                Expect(")");
                rows.Add(row);
            } while (Accept(","));
            return rows;
        }

        // ---------------- DML ----------------
        OutputClause ParseOutput()
        {
            if (!Accept("OUTPUT")) return null;
            var o = new OutputClause();
            do o.Items.Add(ParseSelectItem()); while (Accept(","));
            if (Accept("INTO"))
            {
                o.Into = ParseObjectName();
                if (At("(")) o.IntoColumns = ParseIdentList();
            }
            return o;
        }

        Expr ParseTopClause()
        {
            if (!Accept("TOP")) return null;
            Expect("(");
            var e = ParseExpr();
            Expect(")");
            // PERCENT is dropped, so TOP (10) PERCENT yields the same as TOP (10). SQL Server
            // takes that percent of the rows.
            Accept("PERCENT");
            return e;
        }

        InsertStmt ParseInsert()
        {
            Expect("INSERT");
            var s = new InsertStmt { Top = ParseTopClause() };
            Accept("INTO");
            s.Target = ParseObjectName();
            SkipTableHints();
            if (At("(") && !(PeekTok().Is("SELECT") || PeekTok().Is("WITH"))) s.Columns = ParseIdentList();
            s.Output = ParseOutput();
            if (Accept("VALUES")) s.Values = ParseValueRows();
            else if (At("DEFAULT")) { Next(); Expect("VALUES"); s.DefaultValues = true; }
            else if (At("EXEC") || At("EXECUTE")) s.Exec = (ExecStmt)ParseExec();
            else s.Select = ParseSelect();
            return s;
        }

        UpdateStmt ParseUpdate()
        {
            Expect("UPDATE");
            var s = new UpdateStmt { Top = ParseTopClause() };
            s.Target = ParseObjectName();
            SkipTableHints();
            Expect("SET");
            do s.Sets.Add(ParseSetClause()); while (Accept(","));
            s.Output = ParseOutput();
            if (Accept("FROM")) s.From = ParseFromList();
            if (Accept("WHERE"))
            {
                if (At("CURRENT")) throw Error("cursors are not supported by the stand-in");
                s.Where = ParseExpr();
            }
            if (At("OPTION") && PeekTok().Is("(")) { Next(); SkipParens(); }
            return s;
        }

        SetClause ParseSetClause()
        {
            var c = new SetClause();
            if (Cur.Kind == Tok.Variable)
            {
                c.Var = Next().Text;
                c.Op = Next().Text;
                if (AtAnyIdent && PeekTok().Is("="))
                {
                    c.Column = new ColumnRef { Parts = new List<string> { Next().Text } };
                    Next();
                }
                c.Value = ParseExpr();
                return c;
            }
            var parts = new List<string> { Ident() };
            while (Accept(".")) parts.Add(Ident());
            c.Column = new ColumnRef { Parts = parts, Line = Cur.Line };
            if (Cur.Kind != Tok.Op || !(Cur.Text == "=" || Cur.Text == "+=" || Cur.Text == "-=" || Cur.Text == "*=" || Cur.Text == "/=" || Cur.Text == "%=" || Cur.Text == "&=" || Cur.Text == "|=" || Cur.Text == "^="))
                throw Error();
            c.Op = Next().Text;
            c.Value = At("DEFAULT") ? new FuncCall { Name = new ObjectName { Name = "$DEFAULT" }, Line = Next().Line } : ParseExpr();
            return c;
        }

        DeleteStmt ParseDelete()
        {
            Expect("DELETE");
            var s = new DeleteStmt { Top = ParseTopClause() };
            Accept("FROM");
            s.Target = ParseObjectName();
            SkipTableHints();
            s.Output = ParseOutput();
            if (Accept("FROM")) s.From = ParseFromList();
            if (Accept("WHERE")) s.Where = ParseExpr();
            if (At("OPTION") && PeekTok().Is("(")) { Next(); SkipParens(); }
            return s;
        }

        MergeStmt ParseMerge()
        {
            Expect("MERGE");
            // MERGE TOP (n) raises error 102 here. SQL Server accepts it and limits the rows acted
            // on.
            if (At("TOP")) throw Error();
            Accept("INTO");
            var s = new MergeStmt { Target = ParseObjectName() };
            SkipTableHints();
            s.TargetAlias = ParseAlias();
            Expect("USING");
            s.Source = ParseTableSource();
            Expect("ON");
            s.On = ParseExpr();
            while (Accept("WHEN"))
            {
                var w = new MergeWhen();
                if (Accept("MATCHED")) w.Match = "MATCHED";
                else
                {
                    Expect("NOT"); Expect("MATCHED");
                    w.Match = "NOTMATCHED";
                    if (Accept("BY"))
                    {
                        if (Accept("SOURCE")) w.Match = "NOTMATCHEDBYSOURCE"; else Expect("TARGET");
                    }
                }
                if (Accept("AND")) w.And = ParseExpr();
                Expect("THEN");
                if (Accept("UPDATE")) { Expect("SET"); w.Action = "UPDATE"; w.Sets = new List<SetClause>(); do w.Sets.Add(ParseSetClause()); while (Accept(",")); }
                else if (Accept("DELETE")) w.Action = "DELETE";
                else
                {
                    Expect("INSERT");
                    w.Action = "INSERT";
                    if (At("(")) w.Columns = ParseIdentList();
                    // Only the first row of VALUES is kept; any further rows are parsed and
                    // dropped. SQL Server accepts only one row in the INSERT of a MERGE.
                    if (At("DEFAULT")) { Next(); Expect("VALUES"); w.Values = new List<Expr>(); }
                    else { Expect("VALUES"); w.Values = ParseValueRows()[0]; }
                }
                s.Whens.Add(w);
            }
            s.Output = ParseOutput();
            if (At("OPTION") && PeekTok().Is("(")) { Next(); SkipParens(); }
            if (!Accept(";")) throw new TsqlException(10713, 15, 1, "A MERGE statement must be terminated by a semi-colon (;).") { Line = Cur.Line };
            return s;
        }

        // ---------------- procedural ----------------
        Stmt ParseDeclare()
        {
            Expect("DECLARE");
            var s = new DeclareStmt();
            do
            {
                if (Cur.Kind != Tok.Variable)
                {
                    if (PeekTok().Is("CURSOR") || PeekTok().Is("INSENSITIVE") || PeekTok().Is("SCROLL")) throw Error("cursors are not supported by the stand-in");
                    throw Error();
                }
                var v = new VarDecl { Name = Next().Text };
                Accept("AS");
                if (Accept("TABLE"))
                {
                    v.Table = ParseTableDef();
                }
                else
                {
                    v.Type = ParseType();
                    if (Accept("=")) v.Init = ParseExpr();
                }
                s.Vars.Add(v);
            } while (Accept(","));
            return s;
        }

        Stmt ParseSet()
        {
            Expect("SET");
            if (Cur.Kind == Tok.Variable)
            {
                var s = new SetVarStmt { Name = Next().Text };
                if (Cur.Kind != Tok.Op || !Cur.Text.EndsWith("=")) throw Error();
                s.Op = Next().Text;
                s.Value = ParseExpr();
                return s;
            }
            var o = new SetOptionStmt();
            if (At("IDENTITY_INSERT"))
            {
                o.Words.Add(Next().Text.ToUpperInvariant());
                o.Table = ParseObjectName();
                o.Value = Next().Text.ToUpperInvariant();
                return o;
            }
            if (At("TRANSACTION"))
            {
                while (!AtEnd && !At(";") && !(Cur.Kind == Tok.Ident && StatementStart.Contains(Cur.Text) && !At("SET")))
                {
                    if (Cur.Line != toks[p - 1].Line && o.Words.Count > 3) break;
                    o.Words.Add(Next().Text.ToUpperInvariant());
                }
                return o;
            }
            do o.Words.Add(Ident().ToUpperInvariant()); while (Accept(","));
            var v = Next();
            // The value is the single next token, so SET DEADLOCK_PRIORITY -5 keeps the minus sign
            // and leaves 5, which then fails to parse. SQL Server accepts such signed values.
            o.Value = v.Kind == Tok.Variable ? v.Text : v.Text.ToUpperInvariant();
            return o;
        }

        Stmt ParseRaiserror()
        {
            Expect("RAISERROR");
            var s = new RaiserrorStmt();
            Expect("(");
            s.Message = ParseExpr(); Expect(",");
            s.Severity = ParseExpr(); Expect(",");
            s.State = ParseExpr();
            while (Accept(",")) s.Args.Add(ParseExpr());
            Expect(")");
            if (Accept("WITH")) do s.Options.Add(Ident().ToUpperInvariant()); while (Accept(","));
            return s;
        }

        Stmt ParseExec()
        {
            var s = new ExecStmt { Line = Cur.Line };
            Next();
            if (At("("))
            {
                Next();
                s.DynamicSql = ParseExpr();
                Expect(")");
                // The EXECUTE AS USER or LOGIN context and its name are dropped. SQL Server runs
                // the dynamic batch under that user or login.
                if (At("AS") && (PeekTok().Is("USER") || PeekTok().Is("LOGIN"))) { Next(); Next(); Expect("="); Next(); }
                return s;
            }
            if (Cur.Kind == Tok.Variable && PeekTok().Is("="))
            {
                s.ReturnVar = Next().Text;
                Next();
            }
            return ParseExecBody(s);
        }

        ExecStmt ParseExecBody(ExecStmt s)
        {
            if (Cur.Kind == Tok.Variable) s.ProcVar = Next().Text;
            else s.Proc = ParseObjectName();
            if (At(";") || AtEnd) return s;
            bool first = true;
            while (true)
            {
                if (!first && !Accept(",")) break;
                if (first && (AtStatementEnd || At(")") || At("ELSE"))) break;
                first = false;
                var a = new ExecArg();
                if (Cur.Kind == Tok.Variable && PeekTok().Is("="))
                {
                    a.Name = Next().Text;
                    Next();
                }
                if (At("DEFAULT")) { Next(); a.Default = true; }
                else if (Cur.Kind == Tok.Ident && !Reserved.Contains(Cur.Text) && !PeekTok().Is("(") && !PeekTok().Is("."))
                    a.Value = new Literal { Value = Next().Text, Type = SqlType.NVarChar(128) };
                else a.Value = ParseExpr();
                if (Accept("OUTPUT") || Accept("OUT")) a.Output = true;
                s.Args.Add(a);
            }
            // WITH RECOMPILE and WITH RESULT SETS raise error 102 here. SQL Server accepts both
            // after EXECUTE.
            if (At("WITH") && (PeekTok().Is("RECOMPILE") || PeekTok().Is("RESULT"))) throw Error();
            return s;
        }

        Stmt ParseGrant()
        {
            var s = new GrantStmt { Action = Next().Text.ToUpperInvariant(), Permissions = new List<string>(), Principals = new List<string>() };
            while (!At("ON") && !At("TO") && !At("FROM") && !AtEnd) s.Permissions.Add(Next().Text);
            if (Accept("ON"))
            {
                // The securable class before :: is dropped, so ON SCHEMA::Sales reads like ON
                // Sales. SQL Server grants on the schema itself rather than on an object.
                if (AtAnyIdent && PeekTok().Is("::")) { Next(); Next(); }
                s.On = ParseObjectName();
            }
            if (!Accept("TO")) Expect("FROM");
            do s.Principals.Add(Ident()); while (Accept(","));
            // WITH GRANT OPTION, CASCADE and AS principal are dropped. In SQL Server they let the
            // grantee pass the permission on, extend a REVOKE or DENY to those the grantee granted
            // it to, and name the granting principal.
            if (At("WITH") && PeekTok().Is("GRANT")) { Next(); Next(); Expect("OPTION"); }
            Accept("CASCADE");
            if (Accept("AS")) Ident();
            return s;
        }

        // ---------------- DDL ----------------
        Stmt ParseCreateOrAlter()
        {
            int start = p;
            bool alter = Next().Is("ALTER");
            bool orAlter = false;
            if (!alter && At("OR")) { Next(); Expect("ALTER"); orAlter = true; }
            if (At("PROC") || At("PROCEDURE") || At("FUNCTION") || At("VIEW") || At("TRIGGER"))
                return ParseRoutine(start, alter, orAlter);
            if (alter)
            {
                if (Accept("TABLE")) return ParseAlterTable();
                if (Accept("DATABASE"))
                {
                    var d = new AlterDatabaseStmt { Name = At("CURRENT") ? Next().Text : Ident() };
                    while (!AtEnd && !At(";") && !(Cur.Kind == Tok.Ident && StatementStart.Contains(Cur.Text) && !(d.Words.Count == 0 && At("SET")) && !At("WITH")))
                    {
                        if (At("WITH"))
                        {
                            d.Words.Add(Next().Text.ToUpperInvariant());
                            if (Accept("ROLLBACK")) { if (Accept("AFTER")) { Next(); Accept("SECONDS"); } else Expect("IMMEDIATE"); }
                            else Expect("NO_WAIT");
                            continue;
                        }
                        d.Words.Add(Next().Text.ToUpperInvariant());
                    }
                    return d;
                }
                if (Accept("LOGIN")) return ParseLogin("ALTER");
                if (Accept("SERVER"))
                {
                    Expect("ROLE");
                    var r = new ServerRoleStmt { Role = Ident() };
                    r.Add = Accept("ADD"); if (!r.Add) Expect("DROP");
                    Expect("MEMBER");
                    r.Member = Ident();
                    return r;
                }
                if (Accept("INDEX"))
                {
                    var d = new AlterDatabaseStmt { Name = null };
                    while (!AtStatementEnd) d.Words.Add(Next().Text);
                    return d;
                }
                throw Error();
            }
            if (Accept("TABLE"))
            {
                var s = new CreateTableStmt { Name = ParseObjectName() };
                s.Def = ParseTableDef();
                while (At("ON") || At("TEXTIMAGE_ON") || At("WITH"))
                {
                    // ON filegroup, TEXTIMAGE_ON and any WITH (...) options after the columns are
                    // dropped. SQL Server places the table as named and applies options such as
                    // DATA_COMPRESSION.
                    if (At("WITH")) { Next(); SkipParens(); continue; }
                    Next(); Ident();
                }
                return s;
            }
            bool unique = Accept("UNIQUE");
            bool clustered = false;
            if (Accept("CLUSTERED")) clustered = true; else Accept("NONCLUSTERED");
            if (Accept("INDEX"))
            {
                var s = new CreateIndexStmt { Unique = unique, Clustered = clustered, Name = Ident() };
                Expect("ON");
                s.Table = ParseObjectName();
                Expect("(");
                s.Columns = ParseOrderList();
                Expect(")");
                if (Accept("INCLUDE")) s.Include = ParseIdentList();
                if (Accept("WHERE")) { int st = p; s.Where = ParseExpr(); s.WhereText = TextBetween(st, p); }
                if (At("WITH")) { Next(); SkipParens(); }
                if (Accept("ON")) { Ident(); if (At("(")) SkipParens(); }
                return s;
            }
            if (Accept("SCHEMA"))
            {
                var s = new CreateSchemaStmt { Name = Ident() };
                if (Accept("AUTHORIZATION")) s.Owner = Ident();
                return s;
            }
            if (Accept("DATABASE"))
            {
                var s = new CreateDatabaseStmt { Name = Ident() };
                // All file, log and collation options are skipped, and only the name is kept. SQL
                // Server creates the files as specified and sets COLLATE as the database default.
                int depth = 0;
                while (!AtEnd && !At(";") && (depth > 0 || !(Cur.Kind == Tok.Ident && StatementStart.Contains(Cur.Text) && !At("WITH"))))
                {
                    if (At("(")) depth++; else if (At(")")) depth--;
                    Next();
                }
                return s;
            }
            if (Accept("LOGIN")) return ParseLogin("CREATE");
            if (At("USER") || At("ROLE"))
            {
                var s = new LoginStmt { Action = "CREATE" + Next().Text.ToUpperInvariant(), Name = Ident() };
                while (!AtEnd && !At(";") && !(Cur.Kind == Tok.Ident && StatementStart.Contains(Cur.Text) && !At("WITH"))) s.Words.Add(Next().Text);
                return s;
            }
            throw Error();
        }

        Stmt ParseLogin(string action)
        {
            var s = new LoginStmt { Action = action + "LOGIN", Name = Ident() };
            if (Accept("ENABLE")) { s.Enable = true; return s; }
            if (Accept("DISABLE")) { s.Disable = true; return s; }
            if (Accept("FROM")) { while (!AtStatementEnd) s.Words.Add(Next().Text); return s; }
            if (Accept("WITH"))
            {
                do
                {
                    string opt = Ident().ToUpperInvariant();
                    Expect("=");
                    var v = Next();
                    // MUST_CHANGE and HASHED are dropped, so a HASHED value is kept as Password
                    // like plain text. In SQL Server, HASHED marks the value as already hashed,
                    // and MUST_CHANGE demands a new password at the first login.
                    if (opt == "PASSWORD") { s.Password = v.Text; while (At("MUST_CHANGE") || At("HASHED")) Next(); }
                    else if (opt == "DEFAULT_DATABASE") s.DefaultDatabase = v.Text;
                    else s.Words.Add(opt + "=" + v.Text);
                } while (Accept(","));
            }
            return s;
        }

        Stmt ParseDrop()
        {
            Expect("DROP");
            var s = new DropStmt { Kind = Next().Text.ToUpperInvariant() };
            if (s.Kind == "PROC") s.Kind = "PROCEDURE";
            if (At("IF")) { Next(); Expect("EXISTS"); s.IfExists = true; }
            do
            {
                s.Names.Add(ParseObjectName());
                if (s.Kind == "INDEX" && Accept("ON")) s.OnTable = ParseObjectName();
            } while (Accept(","));
            return s;
        }

        Stmt ParseRoutine(int start, bool alter, bool orAlter)
        {
            var s = new CreateRoutineStmt { Kind = Next().Text.ToUpperInvariant(), Alter = alter, OrAlter = orAlter };
            if (s.Kind == "PROC") s.Kind = "PROCEDURE";
            s.Name = ParseObjectName();
            // A procedure number, as in p;2, is dropped, and the procedure is named p. SQL Server
            // keeps numbered procedures as separate members of one group.
            if (s.Kind == "PROCEDURE" && At(";") && PeekTok().Kind == Tok.Number) { Next(); Next(); }
            switch (s.Kind)
            {
                case "PROCEDURE":
                {
                    bool paren = Accept("(");
                    if (Cur.Kind == Tok.Variable) do s.Params.Add(ParseParamDef()); while (Accept(","));
                    if (paren) Expect(")");
                    SkipRoutineOptions();
                    if (Accept("FOR")) Expect("REPLICATION");
                    Expect("AS");
                    s.Body = ParseBlockUntil("\u0000");
                    break;
                }
                case "FUNCTION":
                {
                    Expect("(");
                    if (Cur.Kind == Tok.Variable) do s.Params.Add(ParseParamDef()); while (Accept(","));
                    Expect(")");
                    Expect("RETURNS");
                    if (Cur.Kind == Tok.Variable)
                    {
                        s.ReturnTableVar = Next().Text;
                        Expect("TABLE");
                        s.ReturnTable = ParseTableDef();
                        SkipRoutineOptions();
                        Accept("AS");
                        s.Body = ParseStatement();
                    }
                    else if (Accept("TABLE"))
                    {
                        SkipRoutineOptions();
                        Accept("AS");
                        Expect("RETURN");
                        bool paren = At("(") && (PeekTok().Is("SELECT") || PeekTok().Is("WITH"));
                        if (paren) Next();
                        s.InlineQuery = ParseSelect();
                        if (paren) Expect(")");
                    }
                    else
                    {
                        s.Returns = ParseType();
                        SkipRoutineOptions();
                        Accept("AS");
                        s.Body = ParseStatement();
                    }
                    break;
                }
                case "VIEW":
                {
                    if (At("(")) s.ViewColumns = ParseIdentList();
                    SkipRoutineOptions();
                    Expect("AS");
                    s.InlineQuery = ParseSelect();
                    // WITH CHECK OPTION is dropped. SQL Server rejects changes through the view
                    // that would leave a row outside the view.
                    if (At("WITH") && PeekTok().Is("CHECK")) { Next(); Next(); Expect("OPTION"); }
                    break;
                }
                case "TRIGGER":
                {
                    Expect("ON");
                    s.TriggerTable = ParseObjectName();
                    SkipRoutineOptions();
                    if (Accept("INSTEAD")) { Expect("OF"); s.InsteadOf = true; }
                    else if (!Accept("FOR")) Expect("AFTER");
                    s.TriggerEvents = new List<string>();
                    do s.TriggerEvents.Add(Next().Text.ToUpperInvariant()); while (Accept(","));
                    if (Accept("NOT")) { Expect("FOR"); Expect("REPLICATION"); }
                    Expect("AS");
                    s.Body = ParseBlockUntil("\u0000");
                    break;
                }
            }
            while (Accept(";")) { }
            // Only what follows is checked, not what precedes, and the error is 102. SQL Server
            // also rejects a CREATE PROCEDURE, FUNCTION, VIEW or TRIGGER that is not the first
            // statement of its batch, with error 111.
            if (!AtEnd) throw Error($"'CREATE {s.Kind}' must be the only statement in the batch");
            s.Text = text;
            return s;
        }

        void SkipRoutineOptions()
        {
            if (!At("WITH")) return;
            Next();
            do
            {
                // Routine options are dropped: EXECUTE AS with its principal, RETURNS NULL ON NULL
                // INPUT, CALLED ON NULL INPUT, and single words such as SCHEMABINDING. SQL Server
                // applies them; for example, under RETURNS NULL ON NULL INPUT it returns NULL
                // without running the body when an argument is NULL.
                if (Accept("EXECUTE") || Accept("EXEC")) { Expect("AS"); Next(); }
                else if (Accept("RETURNS")) { Expect("NULL"); Expect("ON"); Expect("NULL"); Expect("INPUT"); }
                else if (Accept("CALLED")) { Expect("ON"); Expect("NULL"); Expect("INPUT"); }
                else Ident();
            } while (Accept(","));
        }

        /// <summary>The parameter declarations of sp_executesql: "@a int, @b nvarchar(50) OUTPUT".</summary>
        public List<ParamDef> ParseParamList()
        {
            var list = new List<ParamDef>();
            if (AtEnd) return list;
            do list.Add(ParseParamDef()); while (Accept(","));
            if (!AtEnd) throw Error();
            return list;
        }

        ParamDef ParseParamDef()
        {
            var d = new ParamDef { Name = Next().Text };
            Accept("AS");
            var save = p;
            var typeName = Ident();
            if (At(".")) { Next(); typeName = Ident(); }
            if (SqlType.Parse(typeName, new int[0]) == null && !At("("))
            {
                d.TableType = typeName;   // user-defined table type
                d.Type = SqlType.Null;
            }
            else { p = save; d.Type = ParseType(); }
            if (Accept("=")) d.Default = ParseUnary();
            while (true)
            {
                if (Accept("OUTPUT") || Accept("OUT")) d.Output = true;
                else if (Accept("READONLY")) d.ReadOnly = true;
                else break;
            }
            return d;
        }

        TableDef ParseTableDef()
        {
            var def = new TableDef();
            Expect("(");
            do
            {
                if (At(")")) break;
                if (At("CONSTRAINT") || At("PRIMARY") || At("UNIQUE") || At("FOREIGN") || At("CHECK") || At("INDEX"))
                {
                    // An inline INDEX definition is skipped whole and adds nothing to the table.
                    // SQL Server creates that index with the table.
                    if (At("INDEX")) { Next(); Ident(); if (Accept("UNIQUE")) { } Accept("CLUSTERED"); Accept("NONCLUSTERED"); SkipParens(); continue; }
                    def.Constraints.Add(ParseTableConstraint());
                }
                else def.Columns.Add(ParseColumnDef(def));
            } while (Accept(","));
            Expect(")");
            return def;
        }

        ColumnDef ParseColumnDef(TableDef def)
        {
            var c = new ColumnDef { Name = Ident() };
            if (Accept("AS"))
            {
                int st = p;
                c.Computed = ParseExpr();
                c.ComputedText = TextBetween(st, p);
                c.Type = null;
                // Nothing after PERSISTED is read, so a computed column followed by NOT NULL or a
                // constraint fails to parse. SQL Server accepts these on a persisted computed
                // column.
                Accept("PERSISTED");
                return c;
            }
            c.Type = ParseType();
            string constraintName = null;
            while (true)
            {
                if (Accept("COLLATE")) { Ident(); continue; }
                if (Accept("IDENTITY"))
                {
                    c.Identity = true;
                    if (Accept("("))
                    {
                        c.Seed = long.Parse(ParseSignedNumber(), CultureInfo.InvariantCulture); Expect(",");
                        c.Increment = long.Parse(ParseSignedNumber(), CultureInfo.InvariantCulture); Expect(")");
                    }
                    continue;
                }
                if (At("NOT") && PeekTok().Is("FOR")) { Next(); Next(); Expect("REPLICATION"); continue; }
                if (Accept("ROWGUIDCOL")) { c.RowGuidCol = true; continue; }
                if (Accept("SPARSE") || Accept("FILESTREAM")) continue;
                if (At("NOT") && PeekTok().Is("NULL")) { Next(); Next(); c.Nullable = false; c.NullSpecified = true; continue; }
                if (Accept("NULL")) { c.Nullable = true; c.NullSpecified = true; continue; }
                if (Accept("CONSTRAINT")) { constraintName = Ident(); continue; }
                // A DEFAULT followed by WITH VALUES stops this loop at WITH, and the batch then
                // fails to parse. SQL Server accepts it and, in ALTER TABLE ADD, fills existing
                // rows with the default.
                if (Accept("DEFAULT"))
                {
                    int st = p;
                    c.Default = ParseDefaultExpr();
                    c.DefaultText = TextBetween(st, p);
                    c.DefaultName = constraintName; constraintName = null;
                    continue;
                }
                if (At("PRIMARY") || At("UNIQUE"))
                {
                    var k = new ConstraintDef { Name = constraintName, Kind = Next().Is("PRIMARY") ? "PK" : "UQ", Columns = { c.Name } };
                    if (k.Kind == "PK") Expect("KEY");
                    if (Accept("CLUSTERED")) k.Clustered = true; else Accept("NONCLUSTERED");
                    if (At("WITH")) { Next(); SkipParens(); }
                    if (Accept("ON")) Ident();
                    def.Constraints.Add(k); constraintName = null;
                    continue;
                }
                if (At("FOREIGN") || At("REFERENCES"))
                {
                    if (Accept("FOREIGN")) Expect("KEY");
                    Expect("REFERENCES");
                    var k = new ConstraintDef { Name = constraintName, Kind = "FK", Columns = { c.Name } };
                    ParseReferences(k);
                    def.Constraints.Add(k); constraintName = null;
                    continue;
                }
                if (At("CHECK"))
                {
                    Next();
                    var k = new ConstraintDef { Name = constraintName, Kind = "CK" };
                    if (At("NOT")) { Next(); Expect("FOR"); Expect("REPLICATION"); }
                    Expect("(");
                    int st = p;
                    k.Check = ParseExpr();
                    k.CheckText = "(" + TextBetween(st, p) + ")";
                    Expect(")");
                    def.Constraints.Add(k); constraintName = null;
                    continue;
                }
                break;
            }
            return c;
        }

        string ParseSignedNumber()
        {
            string sign = Accept("-") ? "-" : "";
            if (Cur.Kind != Tok.Number) throw Error();
            return sign + Next().Text;
        }

        Expr ParseDefaultExpr() => ParseUnary();

        void ParseReferences(ConstraintDef k)
        {
            k.RefTable = ParseObjectName();
            if (At("(")) k.RefColumns = ParseIdentList();
            while (At("ON") || At("NOT"))
            {
                if (Accept("NOT")) { Expect("FOR"); Expect("REPLICATION"); continue; }
                Next();
                bool del = Accept("DELETE");
                if (!del) Expect("UPDATE");
                string action;
                if (Accept("CASCADE")) action = "CASCADE";
                else if (Accept("NO")) { Expect("ACTION"); action = "NO ACTION"; }
                else { Expect("SET"); action = Accept("NULL") ? "SET NULL" : "SET DEFAULT"; if (action == "SET DEFAULT") Expect("DEFAULT"); }
                if (del) k.OnDelete = action; else k.OnUpdate = action;
            }
        }

        ConstraintDef ParseTableConstraint()
        {
            var k = new ConstraintDef();
            if (Accept("CONSTRAINT")) k.Name = Ident();
            if (Accept("PRIMARY") || At("UNIQUE"))
            {
                if (Accept("UNIQUE")) k.Kind = "UQ"; else { Expect("KEY"); k.Kind = "PK"; }
                if (Accept("CLUSTERED")) k.Clustered = true; else Accept("NONCLUSTERED");
                Expect("(");
                // ASC and DESC are read and dropped. SQL Server builds the key's index in the
                // order given.
                do { k.Columns.Add(Ident()); if (!Accept("ASC")) Accept("DESC"); } while (Accept(","));
                Expect(")");
                if (At("WITH")) { Next(); SkipParens(); }
                if (Accept("ON")) Ident();
                return k;
            }
            if (Accept("FOREIGN"))
            {
                Expect("KEY");
                k.Kind = "FK";
                k.Columns = ParseIdentList();
                Expect("REFERENCES");
                ParseReferences(k);
                return k;
            }
            if (Accept("CHECK"))
            {
                k.Kind = "CK";
                if (At("NOT")) { Next(); Expect("FOR"); Expect("REPLICATION"); }
                Expect("(");
                int st = p;
                k.Check = ParseExpr();
                k.CheckText = "(" + TextBetween(st, p) + ")";
                Expect(")");
                return k;
            }
            if (Accept("DEFAULT"))
            {
                k.Kind = "DF";
                int st = p;
                k.Default = ParseDefaultExpr();
                k.DefaultText = TextBetween(st, p);
                Expect("FOR");
                k.DefaultColumn = Ident();
                if (At("WITH") && PeekTok().Is("VALUES")) { Next(); Next(); }
                return k;
            }
            throw Error();
        }

        Stmt ParseAlterTable()
        {
            var s = new AlterTableStmt { Table = ParseObjectName() };
            // WITH CHECK or NOCHECK is dropped, and nothing records whether existing rows should
            // be validated. In SQL Server, WITH NOCHECK adds the constraint without checking them
            // and marks it not trusted.
            if (At("WITH") && (PeekTok().Is("CHECK") || PeekTok().Is("NOCHECK"))) { Next(); Next(); }
            if (Accept("ADD"))
            {
                s.Action = "ADD";
                do
                {
                    if (At("CONSTRAINT") || At("PRIMARY") || At("UNIQUE") || At("FOREIGN") || At("CHECK") || At("DEFAULT"))
                        s.Constraints.Add(ParseTableConstraint());
                    else
                    {
                        var tmp = new TableDef();
                        s.Columns.Add(ParseColumnDef(tmp));
                        s.Constraints.AddRange(tmp.Constraints);
                    }
                } while (Accept(","));
                return s;
            }
            if (Accept("DROP"))
            {
                s.Action = "DROPCONSTRAINT";
                if (Accept("COLUMN")) s.Action = "DROPCOLUMN"; else Accept("CONSTRAINT");
                if (At("IF")) { Next(); Expect("EXISTS"); s.IfExists = true; }
                do s.Names.Add(Ident()); while (Accept(","));
                return s;
            }
            if (Accept("ALTER"))
            {
                Expect("COLUMN");
                s.Action = "ALTERCOLUMN";
                s.Columns.Add(ParseColumnDef(new TableDef()));
                return s;
            }
            if (Accept("CHECK") || Accept("NOCHECK"))
            {
                s.Action = toks[p - 1].Text.ToUpperInvariant();
                Expect("CONSTRAINT");
                do s.Names.Add(Ident()); while (Accept(","));
                return s;
            }
            if (Accept("SET")) { SkipParens(); s.Action = "SET"; return s; }
            if (Accept("ENABLE") || Accept("DISABLE")) { Expect("TRIGGER"); s.Action = "TRIGGER"; do s.Names.Add(Ident()); while (Accept(",")); return s; }
            throw Error();
        }
    }
}

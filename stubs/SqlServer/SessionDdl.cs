// Part of a stand-in for SQL Server, used because no SQL Server can run on this machine.
// CREATE, ALTER and DROP: the T-SQL catalog is kept in meta tables, the rows in SQLite tables derived from it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    sealed partial class Session
    {
        void Ddl(Stmt s)
        {
            switch (s)
            {
                case CreateTableStmt c: CreateTable(c); break;
                case AlterTableStmt a: AlterTable(a); break;
                case CreateIndexStmt i: CreateIndex(i); break;
                case DropStmt d: Drop(d); break;
                case CreateRoutineStmt r: CreateRoutine(r); break;
                case CreateSchemaStmt sc: CreateSchema(sc); break;
                case CreateDatabaseStmt cd:
                    if (TranCount > 0) throw new TsqlException(226, 16, 6, "CREATE DATABASE statement not allowed within multi-statement transaction.");
                    Attach(Server.CreateDatabase(cd.Name, this));
                    break;
                case AlterDatabaseStmt ad: AlterDatabase(ad); break;
                case LoginStmt l: Logins(l); break;
                case ServerRoleStmt r: ServerRole(r.Member, r.Role, r.Add); break;
                case DbccStmt d: Dbcc(d); break;
                case ReconfigureStmt _: Reconfigure(); break;
                case BackupStmt b: Backup(b); break;
                // Statement kinds not matched here raise error 8624 in this stub, whereas SQL
                // Server runs them.
                default: throw new TsqlException(8624, 16, 1, $"The stand-in does not run {s.GetType().Name} statements.");
            }
        }

        /// <summary>Runs catalog changes atomically and reloads the catalog afterwards.</summary>
        void Atomic(Database db, Action a)
        {
            string sp = "ddl" + (++tableVarCounter);
            RunSql($"SAVEPOINT {sp}");
            try
            {
                a();
                RunSql($"RELEASE {sp}");
            }
            catch
            {
                try { RunSql($"ROLLBACK TO {sp}"); RunSql($"RELEASE {sp}"); } catch { }
                if (db != null) db.Load(Conn);
                throw;
            }
            if (db != null) db.Load(Conn);
        }

        (Database, string) TargetDb(ObjectName n)
        {
            var db = n.Database != null ? Server.GetDatabase(n.Database) : Db;
            if (db == null) throw new TsqlException(2702, 16, 2, $"Database '{n.Database}' does not exist.");
            Attach(db);
            string schema = n.Schema ?? "dbo";
            CatalogWriter.SchemaId(db, schema);
            return (db, schema);
        }

        static string Hex() => Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant();
        static string Short(string s) => s.Length > 8 ? s.Substring(0, 8) : s;

        // ================= tables =================
        public TableInfo BuildTable(ObjectName name, TableDef def, bool temp)
        {
            var t = new TableInfo { Schema = name.Schema ?? "dbo", Name = name.Name };
            foreach (var c in def.Columns) t.Columns.Add(ToColumnInfo(c, t));
            foreach (var k in def.Constraints) AddConstraint(t, k, temp);
            if (temp) { t.DbAlias = "main"; t.SqliteName = name.Name; t.Database = "tempdb"; }
            return t;
        }

        ColumnInfo ToColumnInfo(ColumnDef c, TableInfo t)
        {
            var ci = new ColumnInfo
            {
                Name = c.Name, Identity = c.Identity, Seed = c.Seed, Increment = c.Increment, RowGuidCol = c.RowGuidCol,
                Nullable = c.Identity ? false : c.Nullable, ComputedText = c.ComputedText
            };
            ci.Type = c.Type ?? SqlType.NVarChar(4000);
            if (c.Default != null)
            {
                ci.DefaultText = "(" + c.DefaultText + ")";
                ci.DefaultName = c.DefaultName ?? $"DF__{Short(t.Name)}__{Short(c.Name)}__{Hex()}";
            }
            return ci;
        }

        void AddConstraint(TableInfo t, ConstraintDef k, bool temp)
        {
            switch (k.Kind)
            {
                case "DF":
                {
                    var col = t.Column(k.DefaultColumn) ?? throw new TsqlException(1752, 16, 0, $"Column '{k.DefaultColumn}' in table '{t.Name}' is invalid for creating a default constraint.");
                    if (col.DefaultText != null) throw new TsqlException(1781, 16, 1, $"Column already has a DEFAULT bound to it.");
                    col.DefaultText = "(" + k.DefaultText + ")";
                    col.DefaultName = k.Name ?? $"DF__{Short(t.Name)}__{Short(col.Name)}__{Hex()}";
                    return;
                }
                case "FK":
                    if (temp) return;   // foreign keys are ignored on temporary tables, as SQL Server does
                    break;
            }
            if (k.Kind == "PK" && t.Constraints.Any(x => x.Kind == "PK"))
                throw new TsqlException(1779, 16, 0, $"Table '{t.Name}' already has a primary key defined on it.");
            foreach (var c in k.Columns)
                if (t.Column(c) == null) throw new TsqlException(1911, 16, 1, $"Column name '{c}' does not exist in the target table or view.");
            var info = new ConstraintInfo
            {
                Kind = k.Kind, Columns = k.Columns.Select(c => t.Column(c).Name).ToList(), OnDelete = k.OnDelete, OnUpdate = k.OnUpdate,
                CheckText = k.CheckText,
                Name = k.Name ?? $"{(k.Kind == "CK" ? "CK" : k.Kind)}__{Short(t.Name)}__{(k.Kind == "FK" || k.Kind == "CK" ? Short(k.Columns.FirstOrDefault() ?? "") + "__" : "")}{Hex()}"
            };
            if (k.Kind == "PK") foreach (var c in info.Columns) t.Column(c).Nullable = false;
            if (k.Kind == "FK")
            {
                var refName = k.RefTable;
                var db = refName.Database != null ? Server.GetDatabase(refName.Database) : Db;
                var parent = db?.Resolve(refName, o => o.Type == "U")?.Table;
                if (parent == null && refName.Name.Equals(t.Name, StringComparison.OrdinalIgnoreCase) && (refName.Schema ?? "dbo").Equals(t.Schema, StringComparison.OrdinalIgnoreCase))
                    parent = t;
                if (parent == null)
                    throw new TsqlException(1767, 16, 0, $"Foreign key '{info.Name}' references invalid table '{refName}'.");
                info.RefSchema = parent.Schema; info.RefTable = parent.Name;
                var refCols = k.RefColumns.Count > 0 ? k.RefColumns : parent.Constraints.FirstOrDefault(x => x.Kind == "PK")?.Columns ?? new List<string>();
                if (refCols.Count != info.Columns.Count)
                    throw new TsqlException(1776, 16, 0, $"There are no primary or candidate keys in the referenced table '{refName}' that match the referencing column list in the foreign key '{info.Name}'.");
                foreach (var rc in refCols)
                    if (parent.Column(rc) == null) throw new TsqlException(1770, 16, 0, $"Foreign key '{info.Name}' references invalid column '{rc}' in referenced table '{refName}'.");
                info.RefColumns = refCols.Select(c => parent.Column(c).Name).ToList();
            }
            if (t.Constraints.Any(x => x.Name.Equals(info.Name, StringComparison.OrdinalIgnoreCase)))
                throw new TsqlException(2714, 16, 5, $"There is already an object named '{info.Name}' in the database.");
            t.Constraints.Add(info);
        }

        void AssignIds(Database db, TableInfo t, bool all)
        {
            int next = db.NextObjectId(Conn);
            if (all || t.ObjectId == 0) { t.ObjectId = next; next += 16; }
            foreach (var k in t.Constraints) if (k.ObjectId == 0) { k.ObjectId = next; next += 16; }
            foreach (var c in t.Columns) if (c.DefaultText != null && c.DefaultId == 0) { c.DefaultId = next; next += 16; }
        }

        void CreateTable(CreateTableStmt s)
        {
            if (s.Name.IsTemp)
            {
                if (tempTables.ContainsKey(s.Name.Name)) throw new TsqlException(2714, 16, 6, $"There is already an object named '{s.Name.Name}' in the database.");
                var tt = BuildTable(s.Name, s.Def, temp: true);
                CreateSqliteTable(tt);
                tempTables[s.Name.Name] = tt;
                Frame.TempTables.Add(s.Name.Name);
                return;
            }
            var (db, schema) = TargetDb(s.Name);
            if (db.Resolve(new ObjectName { Schema = schema, Name = s.Name.Name }) != null)
                throw new TsqlException(2714, 16, 6, $"There is already an object named '{s.Name.Name}' in the database.");
            var saved = Db;
            Db = db;
            try
            {
                var t = BuildTable(new ObjectName { Schema = schema, Name = s.Name.Name }, s.Def, temp: false);
                t.DbAlias = db.Alias; t.SqliteName = schema + "." + t.Name; t.Database = db.Name;
                Atomic(db, () =>
                {
                    AssignIds(db, t, true);
                    CreateSqliteTable(t);
                    CatalogWriter.SaveTable(Conn, db, t, isNew: true);
                });
                Atomic(db, () => RebuildForeignKeyTriggers(db));
            }
            finally { Db = saved; }
        }

        string ColumnDdl(ColumnInfo c, bool rowidAlias)
        {
            var sb = new StringBuilder(Sql.Q(c.Name)).Append(' ');
            if (rowidAlias) return sb.Append("INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL").ToString();
            sb.Append(c.Type.Affinity);
            // SQLite's NOCASE folds only ASCII letters. Here every string and uniqueidentifier
            // column compares that way, whatever collation the column or database has. So accented
            // and other non-ASCII letters stay case-sensitive in comparisons and UNIQUE checks,
            // unlike SQL Server's case-insensitive collations, which fold them too.
            if (c.Type.IsString || c.Type.Kind == TypeKind.UniqueIdentifier) sb.Append(" COLLATE NOCASE");
            if (!c.Nullable) sb.Append(" NOT NULL");
            return sb.ToString();
        }

        /// <summary>Creates the SQLite table for a T-SQL table: identity becomes the rowid, keys become UNIQUE, checks are kept.</summary>
        public void CreateSqliteTable(TableInfo t, string sqliteName = null)
        {
            string name = Sql.Q(t.DbAlias) + "." + Sql.Q(sqliteName ?? t.SqliteName);
            var id = t.IdentityColumn;
            var parts = t.Columns.Select(c => ColumnDdl(c, c == id)).ToList();
            foreach (var k in t.Constraints)
            {
                if (k.Kind == "PK" || k.Kind == "UQ")
                {
                    if (id != null && k.Columns.Count == 1 && k.Columns[0].Equals(id.Name, StringComparison.OrdinalIgnoreCase)) continue;
                    // A SQLite UNIQUE constraint accepts any number of NULLs in its columns. So a
                    // nullable UNIQUE column here takes many NULL rows, while SQL Server allows
                    // only one NULL per unique constraint. Primary keys avoid this only because
                    // their columns were made NOT NULL when the constraint was added.
                    parts.Add("UNIQUE (" + string.Join(", ", k.Columns.Select(Sql.Q)) + ")");
                }
                else if (k.Kind == "CK" && !k.Disabled)
                {
                    string check = CheckSql(t, k);
                    // CheckSql gives null when the expression cannot be translated or needs
                    // parameters. The CHECK is then left out of the SQLite table and is not
                    // enforced at all in this stub, while SQL Server enforces every enabled check
                    // constraint.
                    if (check != null) parts.Add($"CONSTRAINT {Sql.Q(k.Name)} CHECK ({check})");
                }
            }
            RunSql($"CREATE TABLE {name} ({string.Join(", ", parts)})");
            if (id != null && id.Seed != 1)
                RunSql($"INSERT INTO {Sql.Q(t.DbAlias)}.sqlite_sequence(name, seq) VALUES (@n, @s)", new Dictionary<string, object> { ["@n"] = sqliteName ?? t.SqliteName, ["@s"] = id.Seed - 1 });
            foreach (var ix in t.Indexes) CreateSqliteIndex(t, ix);
        }

        string CheckSql(TableInfo t, ConstraintInfo k)
        {
            try
            {
                var tr = new Translator(this);
                var scope = new Scope(null);
                var src = new Source { Alias = t.Name, SqlAlias = "", Table = t, Columns = t.Columns.Select(c => (c.Name, c.Type)).ToList() };
                src.ColumnSql = t.Columns.ToDictionary(c => c.Name, c => Sql.Q(c.Name), StringComparer.OrdinalIgnoreCase);
                scope.Sources.Add(src);
                var sql = tr.Cond(new Parser(k.CheckText).ParseExpr(), scope);
                return tr.Params.Count == 0 ? sql : null;
            }
            catch (TsqlException) { return null; }
        }

        void CreateSqliteIndex(TableInfo t, IndexInfo ix)
        {
            string where = "";
            if (ix.WhereText != null)
            {
                var scope = new Scope(null);
                var src = new Source { Alias = t.Name, SqlAlias = "", Table = t, Columns = t.Columns.Select(c => (c.Name, c.Type)).ToList() };
                src.ColumnSql = t.Columns.ToDictionary(c => c.Name, c => Sql.Q(c.Name), StringComparer.OrdinalIgnoreCase);
                scope.Sources.Add(src);
                var tr = new Translator(this);
                string w = tr.Cond(new Parser(ix.WhereText).ParseExpr(), scope);
                // If the filter cannot be translated without parameters, the index is created with
                // no WHERE clause. A filtered unique index then enforces uniqueness across all
                // rows here, where SQL Server applies it only to rows matching the filter.
                if (tr.Params.Count == 0) where = " WHERE " + w;
            }
            RunSql($"CREATE {(ix.Unique ? "UNIQUE " : "")}INDEX {Sql.Q(t.DbAlias)}.{Sql.Q(t.SqliteName + "." + ix.Name)} ON {Sql.Q(t.SqliteName)} (" +
                   string.Join(", ", ix.Columns.Select((c, i) => Sql.Q(c) + (ix.Descending[i] ? " DESC" : ""))) + ")" + where);
        }

        /// <summary>Foreign keys are enforced by SQLite triggers made from the catalog, so the stand-in names the violated constraint.</summary>
        void RebuildForeignKeyTriggers(Database db)
        {
            string a = Sql.Q(db.Alias);
            var old = Query($"SELECT name FROM {a}.sqlite_master WHERE type = 'trigger' AND name LIKE '\\_\\_fk%' ESCAPE '\\'", null, out _);
            foreach (var r in old) RunSql($"DROP TRIGGER IF EXISTS {a}.{Sql.Q((string)r[0])}");
            List<TableInfo> tables;
            lock (db.Lock) tables = db.Objects.Where(o => o.Table != null).Select(o => o.Table).ToList();
            foreach (var child in tables)
                foreach (var k in child.Constraints.Where(x => x.Kind == "FK" && !x.Disabled))
                {
                    var parent = tables.FirstOrDefault(x => x.Schema.Equals(k.RefSchema, StringComparison.OrdinalIgnoreCase) && x.Name.Equals(k.RefTable, StringComparison.OrdinalIgnoreCase));
                    if (parent == null) continue;
                    string c = Sql.Q(child.SqliteName), p = Sql.Q(parent.SqliteName);
                    string tag = "__fk" + k.ObjectId;
                    string notNull = string.Join(" AND ", k.Columns.Select(x => "NEW." + Sql.Q(x) + " IS NOT NULL"));
                    string match(string prefix) => string.Join(" AND ", k.RefColumns.Select((rc, i) => Sql.Q(rc) + " = " + prefix + Sql.Q(k.Columns[i])));
                    string childMatch(string prefix) => string.Join(" AND ", k.Columns.Select((cc, i) => Sql.Q(cc) + " = " + prefix + Sql.Q(k.RefColumns[i])));
                    string msg(string verb, TableInfo where, List<string> cols) => Sql.Lit($"FK:{verb}:{k.Name}:{db.Name}:{where.Schema}.{where.Name}:{cols[0]}");
                    // These BEFORE ... FOR EACH ROW triggers check the parent as each row is
                    // written. So a row that refers to itself, or to a row the same statement
                    // inserts later, is rejected here, while SQL Server checks foreign keys
                    // against the statement's finished rows.
                    RunSql($"CREATE TRIGGER {a}.{Sql.Q(tag + "i")} BEFORE INSERT ON {c} FOR EACH ROW WHEN {notNull} AND NOT EXISTS (SELECT 1 FROM {p} WHERE {match("NEW.")}) " +
                           $"BEGIN SELECT RAISE(ABORT, {msg("INSERT", parent, k.RefColumns)}); END");
                    RunSql($"CREATE TRIGGER {a}.{Sql.Q(tag + "u")} BEFORE UPDATE OF {string.Join(", ", k.Columns.Select(Sql.Q))} ON {c} FOR EACH ROW WHEN {notNull} AND NOT EXISTS (SELECT 1 FROM {p} WHERE {match("NEW.")}) " +
                           $"BEGIN SELECT RAISE(ABORT, {msg("UPDATE", parent, k.RefColumns)}); END");
                    switch (k.OnDelete)
                    {
                        case "CASCADE":
                            RunSql($"CREATE TRIGGER {a}.{Sql.Q(tag + "d")} AFTER DELETE ON {p} FOR EACH ROW BEGIN DELETE FROM {c} WHERE {childMatch("OLD.")}; END");
                            break;
                        case "SET NULL":
                            RunSql($"CREATE TRIGGER {a}.{Sql.Q(tag + "d")} AFTER DELETE ON {p} FOR EACH ROW BEGIN UPDATE {c} SET {string.Join(", ", k.Columns.Select(x => Sql.Q(x) + " = NULL"))} WHERE {childMatch("OLD.")}; END");
                            break;
                        // The default branch covers NO ACTION and also SET DEFAULT. In this stub,
                        // ON DELETE SET DEFAULT therefore blocks the delete, where SQL Server
                        // would set the child columns to their defaults.
                        default:
                            RunSql($"CREATE TRIGGER {a}.{Sql.Q(tag + "d")} BEFORE DELETE ON {p} FOR EACH ROW WHEN EXISTS (SELECT 1 FROM {c} WHERE {childMatch("OLD.")}) " +
                                   $"BEGIN SELECT RAISE(ABORT, {msg("DELETE", child, k.Columns)}); END");
                            break;
                    }
                    string changed = string.Join(" OR ", k.RefColumns.Select(x => "OLD." + Sql.Q(x) + " IS NOT NEW." + Sql.Q(x)));
                    // Only CASCADE gets its own update rule. ON UPDATE SET NULL and SET DEFAULT
                    // fall to the blocking trigger below, so changing a referenced key raises an
                    // error here instead of nulling or defaulting the child columns as SQL Server
                    // does.
                    if (k.OnUpdate == "CASCADE")
                        RunSql($"CREATE TRIGGER {a}.{Sql.Q(tag + "p")} AFTER UPDATE ON {p} FOR EACH ROW WHEN {changed} BEGIN UPDATE {c} SET " +
                               string.Join(", ", k.Columns.Select((x, i) => Sql.Q(x) + " = NEW." + Sql.Q(k.RefColumns[i]))) + $" WHERE {childMatch("OLD.")}; END");
                    else
                        RunSql($"CREATE TRIGGER {a}.{Sql.Q(tag + "p")} BEFORE UPDATE ON {p} FOR EACH ROW WHEN ({changed}) AND EXISTS (SELECT 1 FROM {c} WHERE {childMatch("OLD.")}) " +
                               $"BEGIN SELECT RAISE(ABORT, {msg("UPDATE", child, k.Columns)}); END");
                }
        }

        /// <summary>Remakes a table's SQLite table after a change of its definition, keeping its rows.</summary>
        void Rebuild(Database db, TableInfo oldT, TableInfo newT, Dictionary<string, string> fill)
        {
            string a = Sql.Q(db.Alias);
            string tmp = "__rebuild" + newT.ObjectId;
            CreateSqliteTable(newT, tmp);
            var cols = newT.Columns.Where(c => c.ComputedText == null).ToList();
            var exprs = cols.Select(c =>
            {
                if (fill.TryGetValue(c.Name, out var f)) return f;
                var oc = oldT.Column(c.Name);
                if (oc == null) return "NULL";
                var v = new Tx(Sql.Q(oc.Name), oc.Type);
                return oc.Type.ToString() == c.Type.ToString() ? v.Sql : CastTo(v, c.Type).Sql;
            });
            RunSql($"INSERT INTO {a}.{Sql.Q(tmp)} ({string.Join(", ", cols.Select(c => Sql.Q(c.Name)))}) SELECT {string.Join(", ", exprs)} FROM {oldT.Quoted}");
            var seq = Scalar($"SELECT seq FROM {a}.sqlite_sequence WHERE name = @n", new Dictionary<string, object> { ["@n"] = oldT.SqliteName });
            RunSql($"DROP TABLE {oldT.Quoted}");
            RunSql($"ALTER TABLE {a}.{Sql.Q(tmp)} RENAME TO {Sql.Q(newT.SqliteName)}");
            if (newT.IdentityColumn != null)
            {
                RunSql($"DELETE FROM {a}.sqlite_sequence WHERE name IN (@n, @t)", new Dictionary<string, object> { ["@n"] = newT.SqliteName, ["@t"] = tmp });
                var max = Scalar($"SELECT MAX({Sql.Q(newT.IdentityColumn.Name)}) FROM {newT.Quoted}");
                long s = Math.Max(seq is long l ? l : newT.IdentityColumn.Seed - 1, max is long m ? m : 0);
                RunSql($"INSERT INTO {a}.sqlite_sequence(name, seq) VALUES (@n, @s)", new Dictionary<string, object> { ["@n"] = newT.SqliteName, ["@s"] = s });
            }
        }

        TableInfo Copy(TableInfo t)
        {
            var c = TableInfo.Deserialize(t.Serialize());
            c.ObjectId = t.ObjectId; c.DbAlias = t.DbAlias; c.SqliteName = t.SqliteName; c.Database = t.Database;
            return c;
        }

        void AlterTable(AlterTableStmt s)
        {
            var (db, schema) = TargetDb(s.Table);
            var obj = db.Resolve(new ObjectName { Schema = schema, Name = s.Table.Name }, o => o.Type == "U")
                      ?? throw new TsqlException(4902, 16, 1, $"Cannot find the object \"{s.Table}\" because it does not exist or you do not have permissions.");
            var oldT = obj.Table;
            var t = Copy(oldT);
            var fill = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var saved = Db;
            Db = db;
            try
            {
                switch (s.Action)
                {
                    case "ADD":
                    {
                        long rows = (long)Scalar($"SELECT COUNT(*) FROM {oldT.Quoted}");
                        foreach (var c in s.Columns)
                        {
                            if (t.Column(c.Name) != null) throw new TsqlException(2705, 16, 4, $"Column names in each table must be unique. Column name '{c.Name}' in table '{t.Name}' is specified more than once.");
                            var ci = ToColumnInfo(c, t);
                            if (!ci.Nullable && ci.DefaultText == null && !ci.Identity && rows > 0)
                                throw new TsqlException(4901, 16, 1, $"ALTER TABLE only allows columns to be added that can contain nulls, or have a DEFAULT definition specified, or the column being added is an identity or timestamp column, or alternatively if none of the previous conditions are satisfied the table must be empty to allow addition of this column. Column '{c.Name}' cannot be added to non-empty table '{t.Name}' because it does not satisfy these conditions.");
                            if (ci.Identity && t.IdentityColumn != null) throw new TsqlException(2744, 16, 2, $"Multiple identity columns specified for table '{t.Name}'. Only one identity column per table is allowed.");
                            t.Columns.Add(ci);
                            if (ci.DefaultText != null && !ci.Nullable) fill[ci.Name] = DefaultValue(ci, new Translator(this)).Sql;
                            if (ci.Identity) fill[ci.Name] = "rowid";
                        }
                        foreach (var k in s.Constraints) AddConstraint(t, k, false);
                        break;
                    }
                    case "DROPCONSTRAINT":
                        foreach (var n in s.Names)
                        {
                            int removed = t.Constraints.RemoveAll(k => k.Name.Equals(n, StringComparison.OrdinalIgnoreCase));
                            foreach (var c in t.Columns.Where(c => n.Equals(c.DefaultName, StringComparison.OrdinalIgnoreCase)))
                            { c.DefaultText = null; c.DefaultName = null; c.DefaultId = 0; removed++; }
                            if (removed == 0 && !s.IfExists) throw new TsqlException(3728, 16, 1, $"'{n}' is not a constraint.");
                        }
                        break;
                    case "DROPCOLUMN":
                        foreach (var n in s.Names)
                        {
                            var c = t.Column(n);
                            if (c == null) { if (s.IfExists) continue; throw new TsqlException(4924, 16, 1, $"ALTER TABLE DROP COLUMN failed because column '{n}' does not exist in table '{t.Name}'."); }
                            var dep = t.Constraints.FirstOrDefault(k => k.Columns.Contains(c.Name, StringComparer.OrdinalIgnoreCase));
                            if (dep != null || c.DefaultText != null)
                                throw new TsqlException(5074, 16, 1, $"The object '{dep?.Name ?? c.DefaultName}' is dependent on column '{c.Name}'.");
                            t.Columns.Remove(c);
                            t.Indexes.RemoveAll(i => i.Columns.Contains(c.Name, StringComparer.OrdinalIgnoreCase));
                        }
                        break;
                    case "ALTERCOLUMN":
                    {
                        var def = s.Columns[0];
                        var c = t.Column(def.Name) ?? throw new TsqlException(4924, 16, 1, $"ALTER TABLE ALTER COLUMN failed because column '{def.Name}' does not exist in table '{t.Name}'.");
                        c.Type = def.Type;
                        c.Nullable = def.Nullable;
                        break;
                    }
                    case "CHECK": case "NOCHECK":
                        foreach (var n in s.Names)
                            foreach (var k in t.Constraints.Where(k => (k.Kind == "FK" || k.Kind == "CK") && (n.Equals("ALL", StringComparison.OrdinalIgnoreCase) || k.Name.Equals(n, StringComparison.OrdinalIgnoreCase))))
                                k.Disabled = s.Action == "NOCHECK";
                        break;
                    default:
                        return;   // SET (LOCK_ESCALATION ...) and trigger switches change nothing here
                }
                Atomic(db, () =>
                {
                    AssignIds(db, t, false);
                    if (s.Action == "ADD") CheckNewConstraints(db, t, oldT);
                    Rebuild(db, oldT, t, fill);
                    CatalogWriter.SaveTable(Conn, db, t, isNew: false);
                });
                Atomic(db, () => RebuildForeignKeyTriggers(db));
            }
            finally { Db = saved; }
        }

        void CheckNewConstraints(Database db, TableInfo t, TableInfo oldT)
        {
            foreach (var k in t.Constraints.Where(k => k.Kind == "FK" && !oldT.Constraints.Any(o => o.Name == k.Name)))
            {
                var parent = db.Find(k.RefSchema, k.RefTable, o => o.Type == "U")?.Table ?? t;
                string cond = string.Join(" AND ", k.Columns.Select((c, i) => "p." + Sql.Q(k.RefColumns[i]) + " = c." + Sql.Q(c)));
                string notNull = string.Join(" AND ", k.Columns.Select(c => "c." + Sql.Q(c) + " IS NOT NULL"));
                var bad = Scalar($"SELECT COUNT(*) FROM {oldT.Quoted} AS c WHERE {notNull} AND NOT EXISTS (SELECT 1 FROM {parent.Quoted} AS p WHERE {cond})");
                if (bad is long n && n > 0)
                    throw new TsqlException(547, 16, 0, $"The ALTER TABLE statement conflicted with the FOREIGN KEY constraint \"{k.Name}\". The conflict occurred in database \"{db.Name}\", table \"{parent.Schema}.{parent.Name}\", column '{k.RefColumns[0]}'.");
            }
        }

        void CreateIndex(CreateIndexStmt s)
        {
            TableInfo t;
            Database db = null;
            if (s.Table.IsTemp) t = FindTempTable(s.Table.Name) ?? throw new TsqlException(208, 16, 1, $"Invalid object name '{s.Table.Name}'.");
            else
            {
                string schema;
                (db, schema) = TargetDb(s.Table);
                t = db.Resolve(new ObjectName { Schema = schema, Name = s.Table.Name }, o => o.Type == "U")?.Table
                    ?? throw new TsqlException(1088, 16, 12, $"Cannot find the object \"{s.Table}\" because it does not exist or you do not have permissions.");
                t = Copy(t);
            }
            if (t.Indexes.Any(i => i.Name.Equals(s.Name, StringComparison.OrdinalIgnoreCase)) || t.Constraints.Any(k => k.Name.Equals(s.Name, StringComparison.OrdinalIgnoreCase)))
                throw new TsqlException(1913, 16, 1, $"The operation failed because an index or statistics with name '{s.Name}' already exists on table '{t.Schema}.{t.Name}'.");
            var ix = new IndexInfo { Name = s.Name, Unique = s.Unique, IndexId = t.Indexes.Select(i => i.IndexId).DefaultIfEmpty(1).Max() + 1 };
            foreach (var c in s.Columns)
            {
                var name = (c.Expr as ColumnRef)?.Column;
                var col = name != null ? t.Column(name) : null;
                if (col == null) throw new TsqlException(1911, 16, 1, $"Column name '{name}' does not exist in the target table or view.");
                ix.Columns.Add(col.Name); ix.Descending.Add(c.Desc);
            }
            ix.WhereText = s.WhereText;
            t.Indexes.Add(ix);
            if (db == null) { CreateSqliteIndex(t, ix); return; }
            Atomic(db, () =>
            {
                CreateSqliteIndex(t, ix);
                CatalogWriter.SaveTable(Conn, db, t, isNew: false);
            });
        }

        // ================= routines, schemas =================
        void CreateRoutine(CreateRoutineStmt r)
        {
            var (db, schema) = TargetDb(r.Name);
            string type = r.Kind == "PROCEDURE" ? "P" : r.Kind == "VIEW" ? "V" : r.Kind == "TRIGGER" ? "TR" :
                r.InlineQuery != null ? "IF" : r.ReturnTable != null ? "TF" : "FN";
            var existing = db.Resolve(new ObjectName { Schema = schema, Name = r.Name.Name });
            if (r.Alter && !r.OrAlter && existing == null)
                throw new TsqlException(208, 16, 6, $"Invalid object name '{r.Name}'.");
            if (!r.Alter && !r.OrAlter && existing != null)
                throw new TsqlException(2714, 16, 3, $"There is already an object named '{r.Name.Name}' in the database.");
            if (existing != null && existing.Type != type && (r.Alter || r.OrAlter))
                throw new TsqlException(2010, 16, 1, $"Cannot perform alter on '{r.Name.Name}' because it is an incompatible object type.");
            int parent = 0;
            if (type == "TR")
            {
                var table = db.Resolve(r.TriggerTable, o => o.Type == "U") ?? throw new TsqlException(8197, 16, 6, $"The object '{r.TriggerTable}' does not exist or is invalid for this operation.");
                parent = table.Id;
            }
            Atomic(db, () =>
            {
                if (existing != null)
                    CatalogWriter.Exec(Conn, $"UPDATE {Sql.Q(db.Alias)}.__objects SET definition = @a0, modify_date = @a1 WHERE object_id = @a2", r.Text, DateTime.Now, existing.Id);
                else
                    CatalogWriter.AddObject(Conn, db, new DbObject { Id = db.NextObjectId(Conn), Schema = schema, Name = r.Name.Name, Type = type, ParentId = parent, Definition = r.Text });
            });
        }

        void CreateSchema(CreateSchemaStmt s)
        {
            lock (Db.Lock)
                if (Db.Schemas.ContainsKey(s.Name)) throw new TsqlException(2714, 16, 6, $"There is already an object named '{s.Name}' in the database.");
            Atomic(Db, () =>
            {
                long id = (long)Scalar($"SELECT MAX(schema_id) + 1 FROM {Sql.Q(Db.Alias)}.__schemas");
                RunSql($"INSERT INTO {Sql.Q(Db.Alias)}.__schemas VALUES (@i, @n, 1)", new Dictionary<string, object> { ["@i"] = Math.Max(id, 5), ["@n"] = s.Name });
            });
        }

        // ================= DROP =================
        void Drop(DropStmt d)
        {
            foreach (var n in d.Names)
            {
                switch (d.Kind)
                {
                    case "TABLE":
                    {
                        if (n.IsTemp)
                        {
                            if (!tempTables.TryGetValue(n.Name, out var tt))
                            {
                                if (d.IfExists) continue;
                                throw new TsqlException(3701, 11, 5, $"Cannot drop the table '{n.Name}', because it does not exist or you do not have permission.");
                            }
                            DropSqliteTable(tt);
                            tempTables.Remove(n.Name);
                            continue;
                        }
                        var (db, schema) = TargetDb(n);
                        var o = db.Resolve(new ObjectName { Schema = schema, Name = n.Name }, x => x.Type == "U");
                        if (o == null)
                        {
                            if (d.IfExists) continue;
                            throw new TsqlException(3701, 11, 5, $"Cannot drop the table '{n}', because it does not exist or you do not have permission.");
                        }
                        List<DbObject> others;
                        lock (db.Lock) others = db.Objects.Where(x => x.Table != null && x.Id != o.Id).ToList();
                        var referencing = others.SelectMany(x => x.Table.Constraints.Where(k => k.Kind == "FK" && o.Schema.Equals(k.RefSchema, StringComparison.OrdinalIgnoreCase) && o.Name.Equals(k.RefTable, StringComparison.OrdinalIgnoreCase))).FirstOrDefault();
                        if (referencing != null)
                            throw new TsqlException(3726, 16, 1, $"Could not drop object '{n}' because it is referenced by a FOREIGN KEY constraint.");
                        Atomic(db, () =>
                        {
                            RunSql($"DROP TABLE {o.Table.Quoted}");
                            RunSql($"DELETE FROM {Sql.Q(db.Alias)}.sqlite_sequence WHERE name = @n", new Dictionary<string, object> { ["@n"] = o.Table.SqliteName });
                            CatalogWriter.DropObject(Conn, db, o.Id);
                        });
                        Atomic(db, () => RebuildForeignKeyTriggers(db));
                        break;
                    }
                    case "VIEW": case "PROCEDURE": case "FUNCTION": case "TRIGGER":
                    {
                        var (db, schema) = TargetDb(n);
                        string[] types = d.Kind == "VIEW" ? new[] { "V" } : d.Kind == "PROCEDURE" ? new[] { "P" } : d.Kind == "TRIGGER" ? new[] { "TR" } : new[] { "FN", "IF", "TF" };
                        var o = db.Resolve(new ObjectName { Schema = schema, Name = n.Name }, x => types.Contains(x.Type));
                        if (o == null)
                        {
                            if (d.IfExists) continue;
                            throw new TsqlException(3701, 11, 5, $"Cannot drop the {d.Kind.ToLowerInvariant()} '{n}', because it does not exist or you do not have permission.");
                        }
                        Atomic(db, () => CatalogWriter.DropObject(Conn, db, o.Id));
                        break;
                    }
                    case "INDEX":
                    {
                        var tableName = d.OnTable ?? new ObjectName { Database = null, Schema = n.Database != null ? n.Database : null, Name = n.Schema ?? "" };
                        string ixName = n.Name;
                        if (d.OnTable == null) tableName = new ObjectName { Schema = n.Database, Name = n.Schema };
                        var (db, schema) = TargetDb(tableName);
                        var o = db.Resolve(new ObjectName { Schema = schema, Name = tableName.Name }, x => x.Type == "U");
                        var ix = o?.Table.Indexes.FirstOrDefault(i => i.Name.Equals(ixName, StringComparison.OrdinalIgnoreCase));
                        if (ix == null)
                        {
                            if (d.IfExists) continue;
                            throw new TsqlException(3701, 11, 7, $"Cannot drop the index '{tableName.Name}.{ixName}', because it does not exist or you do not have permission.");
                        }
                        var t = Copy(o.Table);
                        t.Indexes.RemoveAll(i => i.Name.Equals(ixName, StringComparison.OrdinalIgnoreCase));
                        Atomic(db, () =>
                        {
                            RunSql($"DROP INDEX IF EXISTS {Sql.Q(db.Alias)}.{Sql.Q(t.SqliteName + "." + ix.Name)}");
                            CatalogWriter.SaveTable(Conn, db, t, isNew: false);
                        });
                        break;
                    }
                    case "SCHEMA":
                    {
                        int id;
                        lock (Db.Lock)
                            if (!Db.Schemas.TryGetValue(n.Name, out id)) { if (d.IfExists) continue; throw new TsqlException(3701, 11, 5, $"Cannot drop the schema '{n.Name}', because it does not exist or you do not have permission."); }
                        bool used;
                        lock (Db.Lock) used = Db.Objects.Any(o => o.Schema.Equals(n.Name, StringComparison.OrdinalIgnoreCase));
                        if (used) throw new TsqlException(3729, 16, 1, $"Cannot drop schema '{n.Name}' because it is being referenced by an object.");
                        Atomic(Db, () => RunSql($"DELETE FROM {Sql.Q(Db.Alias)}.__schemas WHERE schema_id = @i", new Dictionary<string, object> { ["@i"] = id }));
                        break;
                    }
                    case "DATABASE":
                    {
                        var db = Server.GetDatabase(n.Name);
                        if (db == null) { if (d.IfExists) continue; throw new TsqlException(3701, 11, 1, $"Cannot drop the database '{n.Name}', because it does not exist or you do not have permission."); }
                        if (TranCount > 0) throw new TsqlException(226, 16, 6, "DROP DATABASE statement not allowed within multi-statement transaction.");
                        if (db == Db) throw new TsqlException(3702, 16, 4, $"Cannot drop database \"{db.Name}\" because it is currently in use.");
                        if (attached.Contains(db.Id)) { RunSql($"DETACH DATABASE {Sql.Q(db.Alias)}"); attached.Remove(db.Id); }
                        Server.DropDatabase(db, this);
                        break;
                    }
                    case "LOGIN":
                        Logins(new LoginStmt { Action = "DROPLOGIN", Name = n.Name });
                        break;
                    case "USER":
                        if (d.IfExists && Scalar($"SELECT 1 FROM {Sql.Q(Db.Alias)}.__principals WHERE name = @n", new Dictionary<string, object> { ["@n"] = n.Name }) == null) continue;
                        Logins(new LoginStmt { Action = "DROPUSER", Name = n.Name });
                        break;
                    // These kinds succeed even for a name that does not exist. SQL Server raises
                    // an error for a missing role, type, statistics or synonym unless IF EXISTS is
                    // given.
                    case "ROLE": case "TYPE": case "STATISTICS": case "SYNONYM":
                        break;   // database principals and the like are not modelled
                    default:
                        throw new TsqlException(8624, 16, 1, $"DROP {d.Kind} is not supported by the stand-in.");
                }
            }
        }

        // ================= databases and logins =================
        void AlterDatabase(AlterDatabaseStmt a)
        {
            if (a.Name == null) return;   // ALTER INDEX ... REBUILD/REORGANIZE: nothing to do for SQLite
            var db = a.Name.Equals("CURRENT", StringComparison.OrdinalIgnoreCase) ? Db : Server.GetDatabase(a.Name)
                     ?? throw new TsqlException(5011, 14, 5, $"User does not have permission to alter database '{a.Name}', the database does not exist, or the database is not in a state that allows access checks.");
            var w = a.Words;
            if (w.Count == 0 || w[0] != "SET") return;   // MODIFY FILE, COLLATE: files are SQLite's
            string master = Sql.Q(Server.GetDatabase("master").Alias);
            for (int i = 1; i < w.Count; i++)
            {
                string opt = w[i];
                if (opt == "," ) continue;
                if (opt == "WITH") break;
                string val = i + 1 < w.Count ? w[i + 1] : "";
                var ps = new Dictionary<string, object> { ["@id"] = db.Id, ["@v"] = val };
                switch (opt)
                {
                    case "RECOVERY": RunSql($"UPDATE {master}.__databases SET recovery_model = @v WHERE database_id = @id", ps); i++; break;
                    case "SINGLE_USER": case "MULTI_USER": case "RESTRICTED_USER":
                        ps["@v"] = opt; RunSql($"UPDATE {master}.__databases SET user_access = @v WHERE database_id = @id", ps); break;
                    case "READ_ONLY": case "READ_WRITE":
                        ps["@v"] = opt == "READ_ONLY" ? 1 : 0; RunSql($"UPDATE {master}.__databases SET is_read_only = @v WHERE database_id = @id", ps); break;
                    case "OFFLINE": case "ONLINE": case "EMERGENCY":
                        ps["@v"] = opt == "ONLINE" ? 0 : opt == "OFFLINE" ? 6 : 5; RunSql($"UPDATE {master}.__databases SET state = @v WHERE database_id = @id", ps); break;
                    case "COMPATIBILITY_LEVEL":
                        ps["@v"] = w[i + 2]; RunSql($"UPDATE {master}.__databases SET compatibility_level = @v WHERE database_id = @id", ps); i += 2; break;
                    default:
                        // other options are stored as given: ALTER DATABASE x SET AUTO_CLOSE OFF and the like
                        if (val == "=") val = i + 2 < w.Count ? w[i + 2] : "";
                        ps["@v"] = val; ps["@n"] = opt;
                        RunSql($"INSERT OR REPLACE INTO {master}.__database_options VALUES (@id, @n, @v)", ps);
                        i += w[i + 1 < w.Count ? i + 1 : i] == "=" ? 2 : 1;
                        break;
                }
            }
        }

        void Logins(LoginStmt l)
        {
            string master = Sql.Q(Server.GetDatabase("master").Alias);
            var ps = new Dictionary<string, object> { ["@n"] = l.Name };
            switch (l.Action)
            {
                case "CREATELOGIN":
                    if (Server.FindLogin(l.Name) != null) throw new TsqlException(15025, 16, 1, $"The server principal '{l.Name}' already exists.");
                    ps["@p"] = l.Password != null ? Server.HashPassword(l.Password) : null;
                    ps["@d"] = l.DefaultDatabase ?? "master";
                    ps["@t"] = Values.ToStorage(DateTime.Now);
                    ps["@k"] = l.Password != null ? "S" : "U";
                    RunSql($"INSERT INTO {master}.__logins (name, password_hash, is_disabled, sysadmin, default_database, create_date, type) VALUES (@n, @p, 0, 0, @d, @t, @k)", ps);
                    break;
                case "ALTERLOGIN":
                    if (Server.FindLogin(l.Name) == null) throw new TsqlException(15151, 16, 1, $"Cannot alter the login '{l.Name}', because it does not exist or you do not have permission.");
                    if (l.Password != null) { ps["@p"] = Server.HashPassword(l.Password); RunSql($"UPDATE {master}.__logins SET password_hash = @p WHERE name = @n", ps); }
                    if (l.Enable || l.Disable) { ps["@d"] = l.Disable ? 1 : 0; RunSql($"UPDATE {master}.__logins SET is_disabled = @d WHERE name = @n", ps); }
                    if (l.DefaultDatabase != null) { ps["@d"] = l.DefaultDatabase; RunSql($"UPDATE {master}.__logins SET default_database = @d WHERE name = @n", ps); }
                    break;
                case "DROPLOGIN":
                    if (RunSql($"DELETE FROM {master}.__logins WHERE name = @n", ps) == 0)
                        throw new TsqlException(15151, 16, 1, $"Cannot drop the login '{l.Name}', because it does not exist or you do not have permission.");
                    break;
                case "CREATEUSER":
                {
                    int at = l.Words.FindIndex(w => w.Equals("LOGIN", StringComparison.OrdinalIgnoreCase));
                    bool withoutLogin = l.Words.Any(w => w.Equals("WITHOUT", StringComparison.OrdinalIgnoreCase));
                    string loginName = at >= 0 && at + 1 < l.Words.Count ? l.Words[at + 1] : l.Name;
                    var login = withoutLogin ? null : Server.FindLogin(loginName);
                    if (login == null && !withoutLogin) throw new TsqlException(15007, 16, 1, $"'{loginName}' is not a valid login or you do not have permission.");
                    string a = Sql.Q(Db.Alias);
                    if (Scalar($"SELECT 1 FROM {a}.__principals WHERE name = @n", ps) != null)
                        throw new TsqlException(15023, 16, 1, $"User, group, or role '{l.Name}' already exists in the current database.");
                    int sch = l.Words.FindIndex(w => w.Equals("DEFAULT_SCHEMA", StringComparison.OrdinalIgnoreCase));
                    ps["@s"] = login == null ? null : SystemFunctions.Sid(login.Id);
                    ps["@d"] = sch >= 0 && sch + 2 < l.Words.Count ? l.Words[sch + 2] : "dbo";
                    ps["@t"] = Values.ToStorage(DateTime.Now);
                    RunSql($"INSERT INTO {a}.__principals (principal_id, name, type, sid, default_schema_name, create_date) " +
                           $"VALUES ((SELECT MAX(5, COALESCE(MAX(principal_id), 0) + 1) FROM {a}.__principals), @n, 'S', @s, @d, @t)", ps);
                    break;
                }
                case "DROPUSER":
                    if (RunSql($"DELETE FROM {Sql.Q(Db.Alias)}.__principals WHERE name = @n", ps) == 0)
                        throw new TsqlException(15151, 16, 1, $"Cannot drop the user '{l.Name}', because it does not exist or you do not have permission.");
                    break;
                default:
                    break;   // CREATE ROLE: database roles are not modelled
            }
        }

        public void ServerRole(string member, string role, bool add)
        {
            // Only sysadmin membership is recorded. For any other server role this stub returns
            // without checking that the member exists and without storing anything, while SQL
            // Server adds the membership and raises an error for an unknown login.
            if (!role.Equals("sysadmin", StringComparison.OrdinalIgnoreCase)) return;
            string master = Sql.Q(Server.GetDatabase("master").Alias);
            if (Server.FindLogin(member) == null) throw new TsqlException(15151, 16, 1, $"Cannot add the principal '{member}', because it does not exist or you do not have permission.");
            RunSql($"UPDATE {master}.__logins SET sysadmin = @s WHERE name = @n", new Dictionary<string, object> { ["@s"] = add ? 1 : 0, ["@n"] = member });
        }
    }
}

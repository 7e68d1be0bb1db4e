// Part of a stand-in for SQL Server, used because no SQL Server can run on this machine.
// Databases kept as SQLite files, and the catalog of the objects in them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public class ColumnInfo
    {
        public string Name, TypeText, DefaultText, DefaultName, ComputedText;
        public bool Nullable = true, Identity, RowGuidCol;
        public long Seed = 1, Increment = 1;
        public int DefaultId;
        [XmlIgnore] SqlType type;
        [XmlIgnore] internal SqlType Type { get => type ?? (type = TypeText == null ? SqlType.NVarCharMax : TypeFromText(TypeText)); set { type = value; TypeText = value.ToString(); } }

        internal static SqlType TypeFromText(string s)
        {
            var m = Regex.Match(s, @"^(\w+)(?:\((max|\d+)(?:,(\d+))?\))?$");
            var args = new List<int>();
            if (m.Groups[2].Success) args.Add(m.Groups[2].Value == "max" ? -1 : int.Parse(m.Groups[2].Value));
            if (m.Groups[3].Success) args.Add(int.Parse(m.Groups[3].Value));
            return SqlType.Parse(m.Groups[1].Value, args.ToArray()) ?? SqlType.NVarCharMax;
        }
    }

    public class ConstraintInfo
    {
        public string Name, Kind, RefSchema, RefTable, OnDelete, OnUpdate, CheckText;
        public List<string> Columns = new List<string>(), RefColumns = new List<string>();
        public int ObjectId; public bool Disabled;
    }

    public class IndexInfo
    {
        public string Name, WhereText; public bool Unique; public int IndexId;
        public List<string> Columns = new List<string>(); public List<bool> Descending = new List<bool>();
    }

    /// <summary>A table as T-SQL sees it; SQLite only keeps the rows.</summary>
    public class TableInfo
    {
        public string Schema, Name;
        public List<ColumnInfo> Columns = new List<ColumnInfo>();
        public List<ConstraintInfo> Constraints = new List<ConstraintInfo>();
        public List<IndexInfo> Indexes = new List<IndexInfo>();
        [XmlIgnore] public int ObjectId;
        [XmlIgnore] public string DbAlias;        // the SQLite schema the rows live in
        [XmlIgnore] public string SqliteName;     // the SQLite table name
        [XmlIgnore] public string Database;
        [XmlIgnore] internal string Quoted => Sql.Q(DbAlias) + "." + Sql.Q(SqliteName);
        internal ColumnInfo Column(string name) => Columns.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        internal ColumnInfo IdentityColumn => Columns.FirstOrDefault(c => c.Identity);

        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(TableInfo));
        internal string Serialize() { var w = new StringWriter(); Serializer.Serialize(w, this); return w.ToString(); }
        internal static TableInfo Deserialize(string s) => (TableInfo)Serializer.Deserialize(new StringReader(s));
    }

    /// <summary>An entry of sys.objects.</summary>
    sealed class DbObject
    {
        public int Id; public string Schema, Name, Type; public int ParentId; public DateTime Created, Modified;
        public string Definition;
        public TableInfo Table;
        public CreateRoutineStmt Routine;   // parsed definition of procedures, functions, views and triggers
        public string TypeDesc => TypeDescOf(Type);

        public static string TypeDescOf(string type)
        {
            switch (type)
            {
                case "U": return "USER_TABLE";
                case "V": return "VIEW";
                case "P": return "SQL_STORED_PROCEDURE";
                case "FN": return "SQL_SCALAR_FUNCTION";
                case "IF": return "SQL_INLINE_TABLE_VALUED_FUNCTION";
                case "TF": return "SQL_TABLE_VALUED_FUNCTION";
                case "TR": return "SQL_TRIGGER";
                case "PK": return "PRIMARY_KEY_CONSTRAINT";
                case "UQ": return "UNIQUE_CONSTRAINT";
                case "F": return "FOREIGN_KEY_CONSTRAINT";
                case "C": return "CHECK_CONSTRAINT";
                case "D": return "DEFAULT_CONSTRAINT";
                // Type codes not listed here come back as the code itself. SQL Server's
                // sys.objects gives a descriptive type_desc for every type, for example
                // SYSTEM_TABLE for S.
                default: return type;
            }
        }
    }

    static class Sql
    {
        public static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
        public static string Lit(string s) => s == null ? "NULL" : "'" + s.Replace("'", "''") + "'";
    }

    /// <summary>One database: its SQLite file and its catalog, shared by all sessions.</summary>
    sealed class Database
    {
        public readonly string Name;
        public readonly int Id;
        public readonly string File;
        public string Alias => "d" + Id;
        public readonly object Lock = new object();
        public Dictionary<string, int> Schemas = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public List<DbObject> Objects = new List<DbObject>();
        public int Generation;   // bumped on every catalog change
        public long Transactions;   // transactions started in it, for its Transactions/sec counter

        public Database(string name, int id, string file) { Name = name; Id = id; File = file; }

        public const string MetaDdl =
            "CREATE TABLE IF NOT EXISTS __schemas(schema_id INTEGER PRIMARY KEY, name TEXT COLLATE NOCASE, principal_id INTEGER);" +
            "CREATE TABLE IF NOT EXISTS __objects(object_id INTEGER PRIMARY KEY, name TEXT COLLATE NOCASE, schema_id INTEGER, parent_object_id INTEGER, type TEXT, create_date TEXT, modify_date TEXT, definition TEXT);" +
            "CREATE TABLE IF NOT EXISTS __columns(object_id INTEGER, column_id INTEGER, name TEXT COLLATE NOCASE, type_name TEXT, max_length INTEGER, precision INTEGER, scale INTEGER, is_nullable INTEGER, is_identity INTEGER, default_object_id INTEGER, is_computed INTEGER);" +
            "CREATE TABLE IF NOT EXISTS __indexes(object_id INTEGER, index_id INTEGER, name TEXT COLLATE NOCASE, type INTEGER, is_unique INTEGER, is_primary_key INTEGER, is_unique_constraint INTEGER, columns TEXT);" +
            "CREATE TABLE IF NOT EXISTS __permissions(action TEXT, permission TEXT, object_name TEXT, principal TEXT);" +
            "CREATE TABLE IF NOT EXISTS __principals(principal_id INTEGER PRIMARY KEY, name TEXT COLLATE NOCASE UNIQUE, type TEXT, sid BLOB, default_schema_name TEXT, create_date TEXT);";

        /// <summary>Reads the catalog from the meta tables of the file.</summary>
        public void Load(SqliteConnection c)
        {
            var schemas = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var byId = new Dictionary<int, string>();
            using (var cmd = new SqliteCommand($"SELECT schema_id, name FROM {Sql.Q(Alias)}.__schemas", c))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) { schemas[r.GetString(1)] = (int)r.GetInt64(0); byId[(int)r.GetInt64(0)] = r.GetString(1); }
            var objs = new List<DbObject>();
            using (var cmd = new SqliteCommand($"SELECT object_id, name, schema_id, parent_object_id, type, create_date, modify_date, definition FROM {Sql.Q(Alias)}.__objects", c))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    var o = new DbObject
                    {
                        Id = (int)r.GetInt64(0), Name = r.GetString(1), Schema = byId.TryGetValue((int)r.GetInt64(2), out var sn) ? sn : "dbo",
                        ParentId = (int)r.GetInt64(3), Type = r.GetString(4), Created = Values.ToDateTime(r.GetString(5)),
                        Modified = Values.ToDateTime(r.GetString(6)), Definition = r.IsDBNull(7) ? null : r.GetString(7)
                    };
                    if (o.Type == "U")
                    {
                        o.Table = TableInfo.Deserialize(o.Definition);
                        o.Table.ObjectId = o.Id; o.Table.DbAlias = Alias; o.Table.SqliteName = o.Schema + "." + o.Name; o.Table.Database = Name;
                    }
                    objs.Add(o);
                }
            lock (Lock) { Schemas = schemas; Objects = objs; Generation++; }
        }

        public DbObject Find(string schema, string name, Func<DbObject, bool> filter = null)
        {
            lock (Lock)
                return Objects.FirstOrDefault(o => o.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                    && (schema == null || o.Schema.Equals(schema, StringComparison.OrdinalIgnoreCase)) && (filter == null || filter(o)));
        }

        public DbObject FindById(int id) { lock (Lock) return Objects.FirstOrDefault(o => o.Id == id); }

        /// <summary>Finds a schema-scoped object the way T-SQL resolves a one- or two-part name (default schema dbo).</summary>
        public DbObject Resolve(ObjectName n, Func<DbObject, bool> filter = null) => Find(n.Schema ?? "dbo", n.Name, filter);

        public int NextObjectId(SqliteConnection c)
        {
            using (var cmd = new SqliteCommand($"SELECT COALESCE(MAX(object_id), 0) FROM {Sql.Q(Alias)}.__objects", c))
            {
                long max = (long)cmd.ExecuteScalar();
                // object ids look like SQL Server's: large, spread out
                return (int)Math.Max(max + 16 + (max % 7), 245575913 + Id * 1000);
            }
        }

        public long FileSize(string suffix = "") { try { return new FileInfo(File + suffix).Length; } catch { return 0; } }
    }

    /// <summary>Writes catalog changes to the meta tables, inside the caller's SQLite transaction.</summary>
    static class CatalogWriter
    {
        public static void Exec(SqliteConnection c, string sql, params object[] args)
        {
            using (var cmd = new SqliteCommand(sql, c))
            {
                for (int i = 0; i < args.Length; i++) cmd.Parameters.Add(new SqliteParameter("@a" + i, Values.ToStorage(args[i]) ?? DBNull.Value));
                cmd.ExecuteNonQuery();
            }
        }

        public static object Scalar(SqliteConnection c, string sql, params object[] args)
        {
            using (var cmd = new SqliteCommand(sql, c))
            {
                for (int i = 0; i < args.Length; i++) cmd.Parameters.Add(new SqliteParameter("@a" + i, Values.ToStorage(args[i]) ?? DBNull.Value));
                var v = cmd.ExecuteScalar();
                return v is DBNull ? null : v;
            }
        }

        public static int SchemaId(Database db, string schema)
        {
            lock (db.Lock)
                if (db.Schemas.TryGetValue(schema, out int id)) return id;
            throw new TsqlException(2760, 16, 1, $"The specified schema name \"{schema}\" either does not exist or you do not have permission to use it.");
        }

        public static void AddObject(SqliteConnection c, Database db, DbObject o)
        {
            var now = DateTime.Now;
            o.Created = now; o.Modified = now;
            Exec(c, $"INSERT INTO {Sql.Q(db.Alias)}.__objects VALUES (@a0,@a1,@a2,@a3,@a4,@a5,@a6,@a7)",
                o.Id, o.Name, SchemaId(db, o.Schema), o.ParentId, o.Type, now, now, o.Definition);
        }

        /// <summary>Writes a table and its constraints, columns and indexes (replacing any earlier rows).</summary>
        public static void SaveTable(SqliteConnection c, Database db, TableInfo t, bool isNew)
        {
            string a = Sql.Q(db.Alias);
            if (isNew)
                AddObject(c, db, new DbObject { Id = t.ObjectId, Schema = t.Schema, Name = t.Name, Type = "U", Definition = t.Serialize() });
            else
                Exec(c, $"UPDATE {a}.__objects SET definition = @a0, modify_date = @a1, name = @a3 WHERE object_id = @a2", t.Serialize(), DateTime.Now, t.ObjectId, t.Name);
            // Every save deletes and reinserts all constraint and default rows of the table with
            // the current time, so a change to one column resets the create_date of every
            // constraint and default. In SQL Server a constraint keeps its create_date when other
            // parts of its table change.
            Exec(c, $"DELETE FROM {a}.__objects WHERE parent_object_id = @a0 AND type IN ('PK','UQ','F','C','D')", t.ObjectId);
            Exec(c, $"DELETE FROM {a}.__columns WHERE object_id = @a0", t.ObjectId);
            Exec(c, $"DELETE FROM {a}.__indexes WHERE object_id = @a0", t.ObjectId);
            var now = DateTime.Now;
            foreach (var k in t.Constraints)
            {
                string type = k.Kind == "FK" ? "F" : k.Kind == "CK" ? "C" : k.Kind;
                Exec(c, $"INSERT INTO {a}.__objects VALUES (@a0,@a1,@a2,@a3,@a4,@a5,@a5,@a6)", k.ObjectId, k.Name, SchemaId(db, t.Schema), t.ObjectId, type, now, k.CheckText);
            }
            int colId = 0;
            foreach (var col in t.Columns)
            {
                colId++;
                if (col.DefaultText != null)
                    Exec(c, $"INSERT INTO {a}.__objects VALUES (@a0,@a1,@a2,@a3,'D',@a4,@a4,@a5)", col.DefaultId, col.DefaultName, SchemaId(db, t.Schema), t.ObjectId, now, col.DefaultText);
                var ty = col.Type;
                int maxLen = ty.IsMax ? -1 : ty.IsString ? (ty.IsUnicode ? ty.Length * 2 : ty.Length) : ty.IsBinary ? ty.Length : StorageBytes(ty);
                // Only decimal and integer kinds get a precision here; every other column gets 0.
                // SQL Server's sys.columns also reports one for float (53), real (24) and date and
                // time types such as datetime (23).
                Exec(c, $"INSERT INTO {a}.__columns VALUES (@a0,@a1,@a2,@a3,@a4,@a5,@a6,@a7,@a8,@a9,@a10)", t.ObjectId, colId, col.Name,
                    Regex.Replace(ty.ToString(), @"\(.*$", ""), maxLen, ty.Kind == TypeKind.Decimal ? ty.Precision : ty.IsInteger ? IntPrecision(ty) : 0,
                    ty.Scale, col.Nullable ? 1 : 0, col.Identity ? 1 : 0, col.DefaultText != null ? col.DefaultId : 0, col.ComputedText != null ? 1 : 0);
            }
            int idx = 1;
            // Each primary key is written as clustered index 1 and each unique constraint as
            // nonclustered, whatever was declared. SQL Server follows CLUSTERED and NONCLUSTERED,
            // so a nonclustered primary key gets an index_id above 1 and the table keeps its heap
            // row with index_id 0.
            foreach (var k in t.Constraints.Where(k => k.Kind == "PK" || k.Kind == "UQ"))
                Exec(c, $"INSERT INTO {a}.__indexes VALUES (@a0,@a1,@a2,@a3,1,@a4,@a5,@a6)", t.ObjectId, k.Kind == "PK" ? 1 : ++idx, k.Name,
                    k.Kind == "PK" ? 1 : 2, k.Kind == "PK" ? 1 : 0, k.Kind == "UQ" ? 1 : 0, string.Join(",", k.Columns));
            foreach (var i in t.Indexes)
                Exec(c, $"INSERT INTO {a}.__indexes VALUES (@a0,@a1,@a2,2,@a3,0,0,@a4)", t.ObjectId, i.IndexId, i.Name, i.Unique ? 1 : 0, string.Join(",", i.Columns));
            if (!t.Constraints.Any(k => k.Kind == "PK"))
                Exec(c, $"INSERT INTO {a}.__indexes VALUES (@a0,0,NULL,0,0,0,0,'')", t.ObjectId);
        }

        static int StorageBytes(SqlType t)
        {
            switch (t.Kind)
            {
                case TypeKind.Bit: case TypeKind.TinyInt: return 1;
                case TypeKind.SmallInt: return 2;
                case TypeKind.Int: case TypeKind.Real: case TypeKind.SmallMoney: case TypeKind.SmallDateTime: return 4;
                case TypeKind.BigInt: case TypeKind.Float: case TypeKind.Money: case TypeKind.DateTime: case TypeKind.DateTime2: return 8;
                case TypeKind.Date: return 3;
                case TypeKind.UniqueIdentifier: return 16;
                case TypeKind.Decimal: return t.Precision <= 9 ? 5 : t.Precision <= 19 ? 9 : t.Precision <= 28 ? 13 : 17;
                // Kinds not listed here, and not already caught as string, binary or max types,
                // get max_length 0. SQL Server's sys.columns gives every column a non-zero
                // max_length, for example 5 for time(7) and 10 for datetimeoffset(7).
                default: return 0;
            }
        }

        static int IntPrecision(SqlType t) => t.Kind == TypeKind.Bit ? 1 : t.Kind == TypeKind.TinyInt ? 3 : t.Kind == TypeKind.SmallInt ? 5 : t.Kind == TypeKind.Int ? 10 : 19;

        public static void DropObject(SqliteConnection c, Database db, int id)
        {
            string a = Sql.Q(db.Alias);
            Exec(c, $"DELETE FROM {a}.__objects WHERE object_id = @a0 OR parent_object_id = @a0", id);
            Exec(c, $"DELETE FROM {a}.__columns WHERE object_id = @a0", id);
            Exec(c, $"DELETE FROM {a}.__indexes WHERE object_id = @a0", id);
        }
    }
}

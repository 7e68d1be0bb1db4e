// Part of a stand-in for SQL Server, used because no SQL Server can run on this machine.
// The server: its databases, logins and settings, the listener, and one handler per client connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: mono SqlServer.exe <port> <datafolder> [<SSRP port, 1434 unless given>]");
                return 2;
            }
            var server = new Server(Path.GetFullPath(args[1]), port);
            server.Start();
            Console.WriteLine($"SQL Server stand-in {Server.ProductVersion} listening on 127.0.0.1:{port}, data in {server.DataFolder}");
            int ssrpPort = args.Length > 2 ? int.Parse(args[2]) : 1434;
            try { new SsrpResponder(server, ssrpPort); Console.WriteLine($"answering SSRP on UDP 127.0.0.1:{ssrpPort}"); }
            catch (System.Net.Sockets.SocketException e) { Console.Error.WriteLine($"not answering SSRP: UDP port {ssrpPort}: {e.Message}"); }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }

    sealed class Login
    {
        public int Id; public string Name; public string PasswordHash; public bool Disabled, Sysadmin; public string DefaultDatabase; public DateTime Created;
    }

    sealed partial class Server
    {
        /// <summary>SQL Server 2016 SP2; MSSQL_PRODUCT_VERSION (major.minor.build.revision) makes it another version.</summary>
        public static readonly string ProductVersion = Environment.GetEnvironmentVariable("MSSQL_PRODUCT_VERSION") ?? "13.0.6300.2";
        public const string ProductLevel = "SP2";
        public const string Edition = "Developer Edition (64-bit)";
        static readonly int[] VersionParts = ProductVersion.Split('.').Select(int.Parse).ToArray();
        public static readonly byte[] VersionBytes = { (byte)VersionParts[0], (byte)VersionParts[1], (byte)(VersionParts[2] >> 8), (byte)VersionParts[2] };
        public readonly string DataFolder;
        public readonly int Port;
        public readonly DateTime StartTime = DateTime.Now;
        public readonly string MachineName = Environment.MachineName.ToUpperInvariant();
        public string ServerName => MachineName;
        readonly Dictionary<string, Database> databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
        public readonly List<Session> Sessions = new List<Session>();
        int nextSpid = 51;
        public readonly object Lock = new object();

        public string VersionString =>
            $"Microsoft SQL Server 2016 ({ProductLevel}) - {ProductVersion} (X64) \n\tStand-in server keeping its databases in SQLite {SqliteVersion}\n\t{Edition} on Linux ({Environment.OSVersion}) <X64>";
        public static string SqliteVersion = "";

        public Server(string dataFolder, int port)
        {
            DataFolder = dataFolder;
            Port = port;
            Directory.CreateDirectory(dataFolder);
            Builtins.Register();
            InitMaster();
        }

        // ---------------- databases ----------------
        public string DatabaseFile(string name) => Path.Combine(DataFolder, name + ".sqlite");

        public Database GetDatabase(string name)
        {
            lock (Lock) return databases.TryGetValue(name ?? "", out var d) ? d : null;
        }

        public Database GetDatabase(int id)
        {
            lock (Lock) return databases.Values.FirstOrDefault(d => d.Id == id);
        }

        public List<Database> AllDatabases() { lock (Lock) return databases.Values.OrderBy(d => d.Id).ToList(); }

        public SqliteConnection OpenRaw(string file)
        {
            var c = new SqliteConnection("Data Source=" + file + ";Version=3;Journal Mode=Default;");
            c.Open();
            using (var cmd = new SqliteCommand("PRAGMA busy_timeout=30000;", c)) cmd.ExecuteNonQuery();
            return c;
        }

        void InitMaster()
        {
            string file = DatabaseFile("master");
            bool fresh = !File.Exists(file);
            using (var c = OpenRaw(file))
            {
                using (var cmd = new SqliteCommand("PRAGMA journal_mode=WAL", c)) cmd.ExecuteNonQuery();
                using (var cmd = new SqliteCommand("SELECT sqlite_version()", c)) SqliteVersion = (string)cmd.ExecuteScalar();
                using (var cmd = new SqliteCommand(Database.MetaDdl +
                    "CREATE TABLE IF NOT EXISTS __databases(database_id INTEGER PRIMARY KEY, name TEXT COLLATE NOCASE UNIQUE, create_date TEXT, recovery_model TEXT, user_access TEXT, state INTEGER, compatibility_level INTEGER, is_read_only INTEGER, owner TEXT);" +
                    "CREATE TABLE IF NOT EXISTS __database_options(database_id INTEGER, name TEXT COLLATE NOCASE, value TEXT, PRIMARY KEY(database_id, name));" +
                    "CREATE TABLE IF NOT EXISTS __logins(principal_id INTEGER PRIMARY KEY, name TEXT COLLATE NOCASE UNIQUE, password_hash TEXT, is_disabled INTEGER, sysadmin INTEGER, default_database TEXT, create_date TEXT, type TEXT);" +
                    "CREATE TABLE IF NOT EXISTS __configurations(configuration_id INTEGER PRIMARY KEY, name TEXT, value INTEGER, minimum INTEGER, maximum INTEGER, value_in_use INTEGER, description TEXT, is_dynamic INTEGER, is_advanced INTEGER);", c))
                    cmd.ExecuteNonQuery();
                if (fresh)
                {
                    var now = DateTime.Now;
                    int id = 1;
                    foreach (var n in new[] { "master", "tempdb", "model", "msdb" })
                        CatalogWriter.Exec(c, "INSERT INTO __databases VALUES (@a0,@a1,@a2,@a3,'MULTI_USER',0,130,0,'sa')", id++, n, now, n == "model" ? "FULL" : "SIMPLE");
                    string saPassword = Environment.GetEnvironmentVariable("MSSQL_SA_PASSWORD");
                    CatalogWriter.Exec(c, "INSERT INTO __logins VALUES (1,'sa',@a0,@a1,1,'master',@a2,'S')",
                        saPassword == null ? null : HashPassword(saPassword), saPassword == null ? 1 : 0, now);
                    // Only the options in Configurations are seeded, far fewer than SQL Server
                    // lists in sp_configure, so a name outside that list has no row here.
                    foreach (var cfg in Configurations)
                        CatalogWriter.Exec(c, "INSERT INTO __configurations VALUES (@a0,@a1,@a2,@a3,@a4,@a2,@a5,@a6,@a7)", cfg.Item1, cfg.Item2, cfg.Item3, cfg.Item4, cfg.Item5, cfg.Item6, cfg.Item7 ? 1 : 0, cfg.Item8 ? 1 : 0);
                }
                CatalogWriter.Exec(c, "UPDATE __configurations SET value_in_use = value");   // a start installs every option's configured value
                var list = new List<(int, string)>();
                using (var cmd = new SqliteCommand("SELECT database_id, name FROM __databases", c))
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) list.Add(((int)r.GetInt64(0), r.GetString(1)));
                foreach (var (id, name) in list)
                {
                    if (name.Equals("tempdb", StringComparison.OrdinalIgnoreCase))
                        foreach (var suffix in new[] { "", "-wal", "-shm" }) File.Delete(DatabaseFile(name) + suffix);   // tempdb is made anew at every start
                    var db = new Database(name, id, DatabaseFile(name));
                    PrepareFile(db);
                    databases[name] = db;
                }
            }
            RunSystemBatch("msdb", MsdbTables);
        }

        /// <summary>Creates the meta tables of a database file if needed and loads its catalog.</summary>
        public void PrepareFile(Database db)
        {
            using (var c = new SqliteConnection("Data Source=:memory:;Version=3;Journal Mode=Default;"))
            {
                c.Open();
                using (var cmd = new SqliteCommand($"ATTACH DATABASE {Sql.Lit(db.File)} AS {Sql.Q(db.Alias)}; PRAGMA {Sql.Q(db.Alias)}.journal_mode=WAL;", c)) cmd.ExecuteNonQuery();
                string ddl = Database.MetaDdl.Replace("IF NOT EXISTS ", "IF NOT EXISTS " + Sql.Q(db.Alias) + ".");
                using (var cmd = new SqliteCommand(ddl, c)) cmd.ExecuteNonQuery();
                if (CatalogWriter.Scalar(c, $"SELECT COUNT(*) FROM {Sql.Q(db.Alias)}.__schemas") is long n && n == 0)
                    foreach (var (sid, sname) in new[] { (1, "dbo"), (2, "guest"), (3, "INFORMATION_SCHEMA"), (4, "sys") })
                        CatalogWriter.Exec(c, $"INSERT INTO {Sql.Q(db.Alias)}.__schemas VALUES (@a0,@a1,1)", sid, sname);
                db.Load(c);
            }
        }

        /// <summary>Creates a database; its row in master is written through the creating session's connection.</summary>
        public Database CreateDatabase(string name, Session s)
        {
            lock (Lock)
            {
                if (databases.ContainsKey(name))
                    throw new TsqlException(1801, 16, 3, $"Database '{name}' already exists. Choose a different database name.");
                string master = Sql.Q(GetDatabase("master").Alias);
                int id = (int)(long)s.Scalar($"SELECT MAX(database_id) + 1 FROM {master}.__databases");
                foreach (var suffix in new[] { "", "-wal", "-shm" }) File.Delete(DatabaseFile(name) + suffix);
                var db = new Database(name, id, DatabaseFile(name));
                PrepareFile(db);
                s.RunSql($"INSERT INTO {master}.__databases VALUES (@i, @n, @d, 'FULL', 'MULTI_USER', 0, 130, 0, 'sa')",
                    new Dictionary<string, object> { ["@i"] = id, ["@n"] = name, ["@d"] = Values.ToStorage(DateTime.Now) });
                databases[name] = db;
                return db;
            }
        }

        public void DropDatabase(Database db, Session s)
        {
            lock (Lock)
            {
                if (db.Id <= 4) throw new TsqlException(3708, 16, 1, $"Cannot drop the database '{db.Name}' because it is a system database.");
                lock (Sessions)
                    if (Sessions.Any(x => x.Db == db && x != s))
                        throw new TsqlException(3702, 16, 4, $"Cannot drop database \"{db.Name}\" because it is currently in use.");
                string master = Sql.Q(GetDatabase("master").Alias);
                var ps = new Dictionary<string, object> { ["@i"] = db.Id };
                s.RunSql($"DELETE FROM {master}.__databases WHERE database_id = @i", ps);
                s.RunSql($"DELETE FROM {master}.__database_options WHERE database_id = @i", ps);
                databases.Remove(db.Name);
                foreach (var suffix in new[] { "", "-wal", "-shm" }) File.Delete(db.File + suffix);
            }
        }

        // ---------------- logins ----------------
        public static string HashPassword(string password)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes("stand-in:" + password)));
        }

        public Login FindLogin(string name)
        {
            using (var c = OpenRaw(DatabaseFile("master")))
            using (var cmd = new SqliteCommand("SELECT principal_id, name, password_hash, is_disabled, sysadmin, default_database, create_date FROM __logins WHERE name = @n", c))
            {
                cmd.Parameters.Add(new SqliteParameter("@n", name));
                using (var r = cmd.ExecuteReader())
                    if (r.Read())
                        return new Login
                        {
                            Id = (int)r.GetInt64(0), Name = r.GetString(1), PasswordHash = r.IsDBNull(2) ? null : r.GetString(2),
                            Disabled = r.GetInt64(3) != 0, Sysadmin = r.GetInt64(4) != 0, DefaultDatabase = r.IsDBNull(5) ? "master" : r.GetString(5)
                        };
            }
            return null;
        }

        /// <summary>
        /// Checks a login. Connections that bring no user name are taken as trusted logins of the local machine's
        /// account (the stand-in only listens on loopback), the way Windows authentication admits a local administrator.
        /// </summary>
        public Login Authenticate(Login7 l)
        {
            // Windows authentication: no domain controller here checks the SSPI token, so the caller
            // is taken as this machine's Windows account, a sysadmin as a local administrator is.
            if (l.Integrated)
                return new Login { Id = 259, Name = MachineName + "\\" + Environment.UserName, Sysadmin = true, DefaultDatabase = "master" };
            if (string.IsNullOrEmpty(l.UserName))
                return null;
            var login = FindLogin(l.UserName);
            if (login == null || login.Disabled || login.PasswordHash == null || login.PasswordHash != HashPassword(l.Password ?? ""))
                return null;
            return login;
        }

        // ---------------- configuration ----------------
        static readonly (int, string, int, int, int, string, bool, bool)[] Configurations =
        {
            (101, "recovery interval (min)", 0, 0, 32767, "Maximum recovery interval in minutes", true, true),
            (102, "allow updates", 0, 0, 1, "Allow updates to system tables", true, false),
            (103, "user connections", 0, 0, 32767, "Number of user connections allowed", false, true),
            (106, "locks", 0, 5000, 2147483647, "Number of locks for all users", false, true),
            (107, "open objects", 0, 0, 2147483647, "Number of open database objects", false, true),
            (109, "fill factor (%)", 0, 0, 100, "Default fill factor percentage", false, true),
            (117, "remote access", 1, 0, 1, "Allow remote access", false, false),
            (505, "network packet size (B)", 4096, 512, 32767, "Network packet size", true, true),
            (518, "show advanced options", 0, 0, 1, "show advanced options", true, false),
            (1519, "remote login timeout (s)", 10, 0, 2147483647, "remote login timeout", true, false),
            (1520, "remote query timeout (s)", 600, 0, 2147483647, "remote query timeout", true, false),
            (1538, "cost threshold for parallelism", 5, 0, 32767, "cost threshold for parallelism", true, true),
            (1539, "max degree of parallelism", 0, 0, 32767, "maximum degree of parallelism", true, true),
            (1543, "min server memory (MB)", 0, 0, 2147483647, "Minimum size of server memory (MB)", true, true),
            (1544, "max server memory (MB)", 2147483647, 128, 2147483647, "Maximum size of server memory (MB)", true, true),
            (1541, "query wait (s)", -1, -1, 2147483647, "maximum time to wait for query memory (s)", true, true),
            (1562, "clr enabled", 0, 0, 1, "CLR user code execution enabled in the server", true, false),
            (1576, "remote admin connections", 0, 0, 1, "Dedicated Admin Connections are allowed from remote clients", true, false),
            (1579, "backup compression default", 0, 0, 1, "Enable compression of backups by default", true, false),
            (1581, "optimize for ad hoc workloads", 0, 0, 1, "When this option is set, plan cache size is further reduced for single-use adhoc OLTP workload.", true, true),
            (16384, "Agent XPs", 0, 0, 1, "Enable or disable Agent XPs", true, true),
            (16386, "Database Mail XPs", 0, 0, 1, "Enable or disable Database Mail XPs", true, true),
            (16387, "SMO and DMO XPs", 1, 0, 1, "Enable or disable SMO and DMO XPs", true, true),
            (16388, "Ole Automation Procedures", 0, 0, 1, "Enable or disable Ole Automation Procedures", true, true),
            (16390, "xp_cmdshell", 0, 0, 1, "Enable or disable command shell", true, true),
            (16391, "Ad Hoc Distributed Queries", 0, 0, 1, "Enable or disable Ad Hoc Distributed Queries", true, true),
        };

        // ---------------- sessions ----------------
        public void Start()
        {
            var listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            var t = new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true };
            t.Start();
        }

        int NewSpid() { lock (Lock) return nextSpid++; }

        void Serve(TcpClient client)
        {
            Session session = null;
            try
            {
                client.NoDelay = true;
                var tds = new TdsStream(client.GetStream());
                var msg = tds.ReadMessage(out byte type);
                if (msg == null || type != 0x12) return;
                tds.WriteMessage(0x04, PreloginReply());
                msg = tds.ReadMessage(out type);
                if (msg == null || type != 0x10) return;
                var login7 = Login7.Parse(msg);
                session = new Session(this, NewSpid()) { HostName = login7.HostName, AppName = login7.AppName };
                var reply = new Output();
                var login = Authenticate(login7);
                if (login == null)
                {
                    string who = login7.Integrated ? "" : login7.UserName;
                    reply.Error(new TsqlException(18456, 14, 1, $"Login failed for user '{who}'."), ServerName);
                    reply.Done(false, 0, null, true);
                    tds.WriteMessage(0x04, reply.Finish());
                    return;
                }
                session.Login = login;
                string dbName = string.IsNullOrEmpty(login7.Database) ? login.DefaultDatabase : login7.Database;
                var db = GetDatabase(dbName);
                if (db == null)
                {
                    reply.Error(new TsqlException(4060, 11, 1, $"Cannot open database \"{dbName}\" requested by the login. The login failed."), ServerName);
                    reply.Error(new TsqlException(18456, 14, 1, $"Login failed for user '{login.Name}'."), ServerName);
                    reply.Done(false, 0, null, true);
                    tds.WriteMessage(0x04, reply.Finish());
                    return;
                }
                session.Open(db);
                session.LoginDatabase = db;
                lock (Sessions) Sessions.Add(session);
                Interlocked.Increment(ref Logins);
                int packetSize = login7.PacketSize >= 512 && login7.PacketSize <= 32767 ? login7.PacketSize : 4096;
                reply.EnvChange(1, db.Name, "master");
                reply.Message(0xAB, 5701, 2, 0, $"Changed database context to '{db.Name}'.", ServerName, "", 1);
                reply.EnvChangeBytes(7, Collation.Bytes, new byte[0]);
                reply.EnvChange(2, "us_english", "");
                reply.LoginAck("Microsoft SQL Server", VersionBytes);
                reply.EnvChange(4, packetSize.ToString(), "4096");
                reply.Done(false, 0, null);
                tds.WriteMessage(0x04, reply.Finish());
                tds.PacketSize = packetSize;

                while (true)
                {
                    msg = tds.ReadMessage(out type);
                    if (msg == null) return;
                    if (tds.ResetRequested) session.Reset();
                    var output = new Output();
                    session.Out = output;
                    switch (type)
                    {
                        case 0x01:
                        {
                            int off = TdsRequests.SkipAllHeaders(msg);
                            session.ExecuteBatch(Encoding.Unicode.GetString(msg, off, msg.Length - off));
                            break;
                        }
                        case 0x03:
                            session.ExecuteRpc(msg);
                            break;
                        case 0x0E:
                            session.TransactionRequest(msg);
                            break;
                        // An attention is read only after the previous request's reply has gone
                        // out, so it cannot stop a batch that is still running, unlike SQL Server,
                        // which cancels the running request; here it only gets a DONE marked as
                        // attention.
                        case 0x06:
                            output.Done(false, 0, null, attention: true);
                            break;
                        default:
                            output.Error(new TsqlException(8009, 16, 1, $"The stand-in does not handle TDS message type 0x{type:X2}."), ServerName);
                            break;
                    }
                    tds.WriteMessage(0x04, output.Finish());
                    if (session.Killed) return;
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            catch (Exception e) { Console.Error.WriteLine("session error: " + e); }
            finally
            {
                if (session != null)
                {
                    lock (Sessions) if (Sessions.Remove(session)) Interlocked.Increment(ref Logouts);
                    session.Close();
                }
                try { client.Close(); } catch { }
            }
        }

        static byte[] PreloginReply()
        {
            // options: VERSION, ENCRYPTION (0x02: not supported), INSTOPT, THREADID, MARS
            var o = new List<byte>();
            var data = new List<byte>();
            void Opt(byte token, byte[] value)
            {
                o.Add(token);
                o.Add(0); o.Add(0);   // offset, filled below
                o.Add((byte)(value.Length >> 8)); o.Add((byte)value.Length);
                data.AddRange(value);
            }
            Opt(0, new byte[] { 13, 0, 0x18, 0x9C, 0, 0 });
            Opt(1, new byte[] { 2 });
            Opt(2, new byte[] { 0 });
            Opt(3, new byte[0]);
            Opt(4, new byte[] { 0 });
            int headerLen = o.Count + 1;
            int off = headerLen, pos = 0;
            for (int i = 0; i < o.Count; i += 5)
            {
                int len = (o[i + 3] << 8) | o[i + 4];
                o[i + 1] = (byte)((off + pos) >> 8); o[i + 2] = (byte)(off + pos);
                pos += len;
            }
            o.Add(0xFF);
            o.AddRange(data);
            return o.ToArray();
        }
    }
}

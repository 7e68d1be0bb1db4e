// Part of a stand-in for SQL Server, used because no SQL Server can run on this machine.
// SQL Server's administrative commands: sp_configure and RECONFIGURE over the server's configuration options,
// DBCC CHECKDB and DBCC DBINFO, BACKUP DATABASE/LOG with its history in msdb, and the counters of logins and transactions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SqlServerStandIn
{
    sealed partial class Server
    {
        /// <summary>Logins and logouts since the server started, as the General Statistics counters count them.</summary>
        public long Logins, Logouts;

        /// <summary>The msdb tables SQL Server keeps its backup history and suspect pages in.</summary>
        const string MsdbTables =
            "IF OBJECT_ID('dbo.backupset') IS NULL CREATE TABLE dbo.backupset (backup_set_id int IDENTITY(1, 1) PRIMARY KEY, name nvarchar(128) NULL, database_name nvarchar(128) NULL, " +
            "type char(1) NULL, backup_start_date datetime NULL, backup_finish_date datetime NULL, backup_size numeric(20, 0) NULL, " +
            "is_copy_only bit NOT NULL DEFAULT 0, recovery_model nvarchar(60) NULL, server_name nvarchar(128) NULL, machine_name nvarchar(128) NULL, " +
            "database_creation_date datetime NULL, physical_device_name nvarchar(260) NULL);" +
            "IF OBJECT_ID('dbo.suspect_pages') IS NULL CREATE TABLE dbo.suspect_pages (database_id int NOT NULL, file_id int NOT NULL, page_id bigint NOT NULL, event_type int NOT NULL, " +
            "error_count int NOT NULL, last_update_date datetime NOT NULL DEFAULT GETDATE());";

        /// <summary>Runs T-SQL in a database as sa, outside any client connection (the server's own setup).</summary>
        void RunSystemBatch(string database, string sql)
        {
            var s = new Session(this, 0) { Login = new Login { Id = 1, Name = "sa", Sysadmin = true } };
            s.Open(GetDatabase(database));
            s.Out = new Output();
            try { s.ExecuteBatch(sql); }
            finally { s.Close(); }
        }
    }

    sealed partial class Session
    {
        string MasterAlias => Sql.Q(Server.GetDatabase("master").Alias);

        // ================= configuration options =================
        /// <summary>sp_configure [name [, value]]: shows options, or sets an option's value for the next RECONFIGURE.</summary>
        int Configure(string name, object value)
        {
            var rows = Query($"SELECT configuration_id, name, minimum, maximum, value, value_in_use, is_advanced FROM {MasterAlias}.__configurations ORDER BY name", null, out _);
            bool advanced = rows.Any(r => (long)r[0] == 518 && (long)r[5] == 1);
            var visible = rows.Where(r => advanced || (long)r[6] == 0).ToList();
            var hits = name == null ? visible : visible.Where(r => ((string)r[1]).Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hits.Count == 0 && name != null) hits = visible.Where(r => ((string)r[1]).IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (hits.Count == 0) throw new TsqlException(15123, 16, 1, $"The configuration option '{name}' does not exist, or it may be an advanced option.");
            if (value == null)
            {
                SendRows(new List<ResultColumn> { new ResultColumn("name", SqlType.NVarChar(35)), new ResultColumn("minimum", SqlType.Int), new ResultColumn("maximum", SqlType.Int),
                    new ResultColumn("config_value", SqlType.Int), new ResultColumn("run_value", SqlType.Int) }, hits.Select(r => new[] { r[1], r[2], r[3], r[4], r[5] }).ToList());
                Out.Done(Frame.InProc, Output.CmdSelect, NoCount ? (long?)null : hits.Count);
                return 0;
            }
            if (hits.Count > 1) throw new TsqlException(15125, 16, 1, $"The configuration option '{name}' is not unique.");
            // Only a sysadmin login may set a value here. SQL Server instead requires the ALTER
            // SETTINGS permission, which members of serveradmin also hold.
            if (!Login.Sysadmin) throw new TsqlException(15247, 16, 1, "User does not have permission to perform this action.");
            var hit = hits[0];
            long v = (long)Values.ToDecimal(value);
            if (v < (long)hit[2] || v > (long)hit[3]) throw new TsqlException(15129, 16, 1, $"'{v}' is not a valid value for configuration option '{hit[1]}'.");
            RunSql($"UPDATE {MasterAlias}.__configurations SET value = @v WHERE configuration_id = @i", new Dictionary<string, object> { ["@v"] = v, ["@i"] = hit[0] });
            Out.Message(0xAB, 15457, 1, 0, $"Configuration option '{hit[1]}' changed from {hit[4]} to {v}. Run the RECONFIGURE statement to install.", Server.ServerName, Frame.ProcName ?? "", 1);
            return 0;
        }

        /// <summary>RECONFIGURE: dynamic options take their configured value now; the others at the next start.</summary>
        void Reconfigure()
        {
            // The sysadmin check is stricter than SQL Server's, which lets any holder of ALTER
            // SETTINGS run RECONFIGURE, including members of serveradmin.
            if (!Login.Sysadmin) throw new TsqlException(15247, 16, 1, "User does not have permission to perform this action.");
            RunSql($"UPDATE {MasterAlias}.__configurations SET value_in_use = value WHERE is_dynamic = 1");
        }

        bool ConfigurationInUse(int id) => Scalar($"SELECT value_in_use FROM {MasterAlias}.__configurations WHERE configuration_id = {id}") is long v && v != 0;

        // ================= DBCC =================
        Database DbccTarget(DbccStmt d)
        {
            object arg = d.Args.Count > 0 ? Eval(d.Args[0]) : null;
            var db = arg == null ? Db : arg is string name ? Server.GetDatabase(name) : Server.GetDatabase((int)Values.ToDecimal(arg));
            if (db == null) throw new TsqlException(2520, 16, 1, $"Could not find database '{arg}'. The database either does not exist, or was dropped before a statement tried to use it. Verify if the database exists by querying the sys.databases catalog view.");
            if (SystemFunctions.DbRow(this, db.Name)?.State != 0) throw new TsqlException(942, 14, 4, $"Database '{db.Name}' cannot be opened because it is offline.");
            Attach(db);
            return db;
        }

        /// <summary>DBCC CHECKDB checks the database file with SQLite's integrity check; DBCC DBINFO shows the boot page's fields.</summary>
        void Dbcc(DbccStmt d)
        {
            bool quiet = d.Options.Contains("NO_INFOMSGS");
            void Info(int number, string text) { if (!quiet) Out.Message(0xAB, number, 1, 0, text, Server.ServerName, Frame.ProcName ?? "", d.Line); }
            var ps = new Dictionary<string, object>();
            switch (d.Command)
            {
                case "CHECKDB":
                {
                    var db = DbccTarget(d);
                    var problems = Query($"PRAGMA {Sql.Q(db.Alias)}.integrity_check", null, out _).Select(r => Values.ToText(r[0], 0)).Where(r => r != "ok").ToList();
                    Info(2536, $"DBCC results for '{db.Name}'.");
                    // This stub always reports zero allocation errors, because only SQLite's
                    // integrity check runs. SQL Server's CHECKDB also checks allocation and can
                    // report allocation errors.
                    string summary = $"CHECKDB found 0 allocation errors and {problems.Count} consistency errors in database '{db.Name}'.";
                    if (problems.Count > 0) throw new TsqlException(8989, 16, 1, summary + " " + string.Join(" ", problems));
                    ps["@i"] = db.Id; ps["@v"] = Values.ToStorage(DateTime.Now);
                    RunSql($"INSERT OR REPLACE INTO {MasterAlias}.__database_options VALUES (@i, 'dbccLastKnownGood', @v)", ps);
                    Info(8989, summary);
                    break;
                }
                case "DBINFO":
                {
                    var db = DbccTarget(d);
                    ps["@i"] = db.Id;
                    var good = Scalar($"SELECT value FROM {MasterAlias}.__database_options WHERE database_id = @i AND name = 'dbccLastKnownGood'", ps);
                    var row = Query($"SELECT create_date, compatibility_level FROM {MasterAlias}.__databases WHERE database_id = @i", ps, out _)[0];
                    string Date(object v) => Values.ToDateTime(v ?? "1900-01-01").ToString("yyyy-MM-dd HH:mm:ss.fff");
                    // The two version fields are fixed at 852 in this stub. SQL Server reports the
                    // database's own internal version numbers.
                    var fields = new[] { ("dbi_version", "852"), ("dbi_createVersion", "852"), ("dbi_crdate", Date(row[0])), ("dbi_dbid", db.Id.ToString()),
                        ("dbi_dbname", db.Name), ("dbi_cmptlevel", Values.ToText(row[1], 0)), ("dbi_dbccLastKnownGood", Date(good)) };
                    if (!d.Options.Contains("TABLERESULTS"))
                    {
                        foreach (var (field, value) in fields) Info(0, field + " = " + value);
                        break;
                    }
                    var cols = new[] { "ParentObject", "Object", "Field", "VALUE" }.Select(n => new ResultColumn(n, SqlType.NVarChar(255))).ToList();
                    // The Object column carries a fixed zero address. SQL Server shows the
                    // in-memory address of the structure there.
                    SendRows(cols, fields.Select(f => new object[] { "DBINFO STRUCTURE:", "DBINFO @0x00000000", f.Item1, f.Item2 }).ToList());
                    Out.Done(Frame.InProc, Output.CmdSelect, NoCount ? (long?)null : fields.Length);
                    break;
                }
                default:
                    throw new TsqlException(2526, 16, 3, $"Incorrect DBCC statement. Check the documentation for the correct DBCC syntax and options.");
            }
            Info(2528, "DBCC execution completed. If DBCC printed error messages, contact your system administrator.");
        }

        // ================= BACKUP =================
        /// <summary>
        /// BACKUP DATABASE/LOG writes a consistent copy of the database file to the disk file (replacing it, as WITH INIT
        /// would) and records the backup in msdb.dbo.backupset: D full, I differential, L log.
        /// </summary>
        void Backup(BackupStmt b)
        {
            if (TranCount > 0) throw new TsqlException(3021, 16, 1, "Cannot perform a backup or restore operation within a transaction.");
            string name = Values.ToText(Eval(b.Database), 0);
            var db = Server.GetDatabase(name) ?? throw new TsqlException(911, 16, 1, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
            var info = SystemFunctions.DbRow(this, db.Name).Value;
            if (info.State != 0) throw new TsqlException(942, 14, 4, $"Database '{db.Name}' cannot be opened because it is offline.");
            string type = b.Log ? "L" : b.Options.Contains("DIFFERENTIAL") ? "I" : "D";
            bool copyOnly = b.Options.Contains("COPY_ONLY");
            if (b.Log && info.Recovery == "SIMPLE")
                throw new TsqlException(4208, 16, 1, "The statement BACKUP LOG is not allowed while the recovery model is SIMPLE. Use BACKUP DATABASE or change the recovery model using ALTER DATABASE.");
            var msdb = Server.GetDatabase("msdb");
            Attach(msdb);
            Attach(db);
            var ps = new Dictionary<string, object> { ["@n"] = db.Name };
            if (type != "D" && Scalar($"SELECT COUNT(*) FROM {Sql.Q(msdb.Alias)}.\"dbo.backupset\" WHERE database_name = @n AND type = 'D' AND is_copy_only = 0", ps) is long n && n == 0)
                throw type == "L" ? new TsqlException(4214, 16, 1, "BACKUP LOG cannot be performed because there is no current database backup.")
                    : new TsqlException(3035, 16, 1, $"Cannot perform a differential backup for database \"{db.Name}\", because a current database backup does not exist. Perform a full database backup by reissuing BACKUP DATABASE, omitting the WITH DIFFERENTIAL option.");
            string disk = Path.GetFullPath(Values.ToText(Eval(b.Disk), 0));
            var started = DateTime.Now;
            // Only DIFFERENTIAL and COPY_ONLY are read from the WITH options, so options such as
            // NOINIT or FORMAT change nothing. SQL Server by default appends a new backup set to
            // an existing media file rather than replacing it.
            File.Delete(disk);
            // A log backup copies the whole database file here, just as a full backup does. In SQL
            // Server a log backup holds only log records and lets the inactive part of the log be
            // truncated.
            RunSql($"VACUUM {Sql.Q(db.Alias)} INTO {Sql.Lit(disk)}");
            long size = new FileInfo(disk).Length;
            var created = Query($"SELECT create_date FROM {MasterAlias}.__databases WHERE database_id = {db.Id}", null, out _)[0][0];
            RunDynamic("SET NOCOUNT ON; INSERT INTO msdb.dbo.backupset (name, database_name, type, backup_start_date, backup_finish_date, backup_size, is_copy_only, " +
                "recovery_model, server_name, machine_name, database_creation_date, physical_device_name) VALUES (" +
                string.Join(", ", new[] { Sql.Lit(db.Name + "-" + (b.Log ? "Log" : "Full Database") + " Backup"), Sql.Lit(db.Name), Sql.Lit(type), Lit(started), Lit(DateTime.Now),
                    size.ToString(), copyOnly ? "1" : "0", Sql.Lit(info.Recovery), Sql.Lit(Server.ServerName), Sql.Lit(Server.MachineName), Lit(Values.ToDateTime(created)), Sql.Lit(disk) }) + ")",
                new Frame { Db = Db, InProc = true });
            long pages = (size + 8191) / 8192;
            Out.Message(0xAB, 4035, 1, 0, $"Processed {pages} pages for database '{db.Name}', file '{db.Name}' on file 1.", Server.ServerName, Frame.ProcName ?? "", b.Line);
            Out.Message(0xAB, 3014, 1, 0, $"BACKUP {(b.Log ? "LOG" : "DATABASE")} successfully processed {pages} pages in {(DateTime.Now - started).TotalSeconds:0.000} seconds.", Server.ServerName, Frame.ProcName ?? "", b.Line);
        }

        static string Lit(DateTime d) => Sql.Lit(d.ToString("yyyy-MM-ddTHH:mm:ss.fff"));

        /// <summary>Counts a transaction in the database a statement writes to (tempdb for temporary tables and table variables).</summary>
        void CountTransaction(ObjectName table)
        {
            var db = table.Name.StartsWith("#") || table.Name.StartsWith("@") ? Server.GetDatabase("tempdb") : table.Database != null ? Server.GetDatabase(table.Database) : Db;
            System.Threading.Interlocked.Increment(ref (db ?? Db).Transactions);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using TracerX;

using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core.Interfaces;

namespace Melretro.SQLelements.Core.Services.Collectors.SQL
{
    /// <summary>
    /// Represents a SQL database and its physical files.
    /// </summary>
    internal class DatabaseFiles_Database : IDatabase
    {
        /// <summary>
        /// The database's name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The SQL database_id.
        /// </summary>
        public int SqlDatabaseID { get; private set; }

        /// <summary>
        /// The SQL "state" value.
        /// </summary>
        public int State { get; private set; }

        /// <summary>
        /// The database's system/user status.
        /// </summary>
        public bool SystemDatabase { get; private set; }

        /// <summary>
        /// The database's owner.
        /// </summary>
        public string Owner { get; private set; }

        /// <summary>
        /// The total number of 8K pages in all the database's files.
        /// </summary>
        public long PageCount
        {
            // Sums the page counts of every file added so far, so it grows as AddFile is called
            // for later rows of the same database. With no files it would be zero, but both
            // constructors always add one file.
            get { return (from f in _files select f.PageCount).Sum(); }
        }

        /// <summary>
        /// Total size of the database and all of its files in mebibytes.
        /// </summary>
        public double SizeMB
        {
            // Derived from the total page count, so it changes whenever a file is added. For
            // example, 1280 pages of 8192 bytes each is 10485760 bytes, which is 10 MB.
            get { return MathHelper.PageCountToMB(this.PageCount); }
        }

        /// <summary>
        /// The date and time that the database was created.
        /// </summary>
        public DateTime CreateDate { get; private set; }

        /// <summary>
        /// The "SQLxx0" database compatibility level.
        /// </summary>
        public byte CompatibilityLevel { get; private set; }

        /// <summary>
        /// The database's default collation setting.
        /// </summary>
        /// <remarks>An empty string is valid and means that sp_databases returned NULL.</remarks>
        public string CollationName { get; private set; }

        /// <summary>
        /// Access level for non-dbo users.
        /// </summary>
        public byte UserAccess { get; private set; }

        /// <summary>
        /// Whether the database is read-only.
        /// </summary>
        public bool IsReadOnly { get; private set; }

        /// <summary>
        /// Whether auto close is enabled.
        /// </summary>
        public bool IsAutoCloseOn { get; private set; }

        /// <summary>
        /// Whether auto shrink is enabled.
        /// </summary>
        public bool IsAutoShrinkOn { get; private set; }

        /// <summary>
        /// Whether the database is in standby mode for log shipping.
        /// </summary>
        public bool IsInStandby { get; private set; }

        /// <summary>
        /// Whether the last shutdown of the SQL Server instance was clean.
        /// </summary>
        public bool IsCleanlyShutdown { get; private set; }

        /// <summary>
        /// Snapshot isolation mode level.
        /// </summary>
        /// <remarks>Clr enum SnapshotIsolationState</remarks>
        public byte SnapshotIsolationState { get; private set; }

        /// <summary>
        /// Whether READ_COMMITTED_SNAPSHOT is on.
        /// </summary>
        public bool IsReadCommittedSnapshotOn { get; private set; }

        /// <summary>
        /// Recovery model setting.
        /// </summary>
        /// <remarks>Clr enum RecoveryModel</remarks>
        public byte RecoveryModel { get; private set; }

        /// <summary>
        /// Page verification option.
        /// </summary>
        /// <remarks>Clr enum PageVerifyMode</remarks>
        public byte PageVerifyOption { get; private set; }

        /// <summary>
        /// True if auto create statistics is enabled.
        /// </summary>
        public bool IsAutoCreateStatsOn { get; private set; }

        /// <summary>
        /// True if auto update statistics is enabled.
        /// </summary>
        public bool IsAutoUpdateStatsOn { get; private set; }

        /// <summary>
        /// True if asynchronous statistics update is set to ON.
        /// </summary>
        public bool IsAutoUpdateStatsAsyncOn { get; private set; }

        /// <summary>
        /// True if the database files are encrypted.
        /// </summary>
        public bool IsEncrypted { get; private set; }

        /// <summary>
        /// Date and time of the database's last backup of any type.
        /// May not be accurate.
        /// </summary>
        public DateTime LastBackup { get; private set; }

        /// <summary>
        /// Date and time of the database's last full backup.
        /// May not be accurate.
        /// </summary>
        public DateTime LastFullBackup { get; private set; }

        /// <summary>
        /// Date and time of the database's last differential backup.
        /// May not be accurate.
        /// </summary>
        public DateTime LastDiffBackup { get; private set; }

        /// <summary>
        /// Date and time of the database's last transaction log backup.
        /// May not be accurate.
        /// </summary>
        public DateTime LastLogBackup { get; private set; }

        /// <summary>
        /// The number of pages flagged as "suspect" because of data corruption.
        /// </summary>
        public short SuspectPageCount { get; private set; }

        /// <summary>
        /// The last date and time that DBCC CheckDB was performed.
        /// </summary>
        public DateTime LastDbccCheckdb { get; set; }
        
        /// <summary>
        /// True if the database is a secondary AlwaysOn database.
        /// </summary>
        public bool IsHadrReplica { get; set; }

        /// <summary>
        /// Files are kept in the order they were added. Callers depend on the result rows being
        /// ordered by database and then by file ID, so that every row for one database arrives in a
        /// single run.
        /// </summary>
        private List<DatabaseFiles_File> _files = new List<DatabaseFiles_File>();
        /// <summary>
        /// Gets the list of database files.
        /// </summary>
        public ReadOnlyCollection<DatabaseFiles_File> Files
        {
            // Wraps the live list rather than a copy, so a collection obtained earlier also shows
            // files added later.
            get { return new ReadOnlyCollection<DatabaseFiles_File>(_files); }
        }

        /// <summary>
        /// Builds a database from plain values and a single file that has only a page count, so
        /// FileID, Type and the other file fields stay at their defaults. IsHadrReplica is not set
        /// here and keeps its default of false.
        /// </summary>
        public DatabaseFiles_Database(string name, int dbid, int state, bool sysdb, string owner, 
            long size, DateTime createDate, byte compatLevel, string collation, byte userAccess,
            bool readOnly, bool autoClose, bool autoShrink, bool standby, bool cleanShutdown,
            byte snapState, bool readCommittedSnap, byte recoveryModel, byte pageVerify,
            bool autoCreateStats, bool autoUpdateStats, bool autoUpdateStatsAsync, bool encrypted,
            DateTime lastBackup, DateTime lastFullBackup, DateTime lastDiffBackup, DateTime lastLogBackup,
            short suspectPages, DateTime lastCheckdb)
        {
            this.Name = name;
            this.SqlDatabaseID = dbid;
            this.State = state;
            this.SystemDatabase = sysdb;
            this.Owner = owner;
            // The whole size is recorded as one file holding the total page count, so PageCount
            // and SizeMB still add up correctly.
            _files.Add(new DatabaseFiles_File(size));    // files ordered by database, file_id
            this.CreateDate = createDate;
            this.CompatibilityLevel = compatLevel;
            this.CollationName = collation;
            this.UserAccess = userAccess;
            this.IsReadOnly = readOnly;
            this.IsAutoCloseOn = autoClose;
            this.IsAutoShrinkOn = autoShrink;
            this.IsInStandby = standby;
            this.IsCleanlyShutdown = cleanShutdown;
            this.SnapshotIsolationState = snapState;
            this.IsReadCommittedSnapshotOn = readCommittedSnap;
            this.RecoveryModel = recoveryModel;
            this.PageVerifyOption = pageVerify;
            this.IsAutoCreateStatsOn = autoCreateStats;
            this.IsAutoUpdateStatsOn = autoUpdateStats;
            this.IsAutoUpdateStatsAsyncOn = autoUpdateStatsAsync;
            this.IsEncrypted = encrypted;
            this.LastBackup = lastBackup;
            this.LastFullBackup = lastFullBackup;
            this.LastDiffBackup = lastDiffBackup;
            this.LastLogBackup = lastLogBackup;
            this.SuspectPageCount = suspectPages;
            this.LastDbccCheckdb = lastCheckdb;
        }

        /// <summary>
        /// Constructor for results of running DatabaseFiles.SqlGetDatabases.
        /// </summary>
        /// <param name="dr"></param>
        public DatabaseFiles_Database(SqlDataReader dr)
        {
            // Reads the database-level columns that are repeated on every row. Only the first row
            // for a database passes through this constructor; later rows for the same database go
            // to AddFile.
            this.Name = dr.ReadColumn<string>("name");
            this.SqlDatabaseID = dr.ReadColumn<int>("sql_db_id");
            this.State = dr.ReadColumn<int>("state");
            this.SystemDatabase = dr.ReadColumn<bool>("sysdb");
            this.Owner = dr.ReadColumn<string>("owner");
            this.CreateDate = dr.ReadColumn<DateTime>("create_date");
            this.CompatibilityLevel = dr.ReadColumn<byte>("compatibility_level");
            this.CollationName = dr.ReadColumn<string>("collation_name");
            this.UserAccess = dr.ReadColumn<byte>("user_access");
            this.IsReadOnly = dr.ReadColumn<bool>("is_read_only");
            this.IsAutoCloseOn = dr.ReadColumn<bool>("is_auto_close_on");
            this.IsAutoShrinkOn = dr.ReadColumn<bool>("is_auto_shrink_on");
            this.IsInStandby = dr.ReadColumn<bool>("is_in_standby");
            this.IsCleanlyShutdown = dr.ReadColumn<bool>("is_cleanly_shutdown");
            this.SnapshotIsolationState = dr.ReadColumn<byte>("snapshot_isolation_state");
            this.IsReadCommittedSnapshotOn = dr.ReadColumn<bool>("is_read_committed_snapshot_on");
            this.RecoveryModel = dr.ReadColumn<byte>("recovery_model");
            this.PageVerifyOption = dr.ReadColumn<byte>("page_verify_option");
            this.IsAutoCreateStatsOn = dr.ReadColumn<bool>("is_auto_create_stats_on");
            this.IsAutoUpdateStatsOn = dr.ReadColumn<bool>("is_auto_update_stats_on");
            this.IsAutoUpdateStatsAsyncOn = dr.ReadColumn<bool>("is_auto_update_stats_async_on");
            this.IsEncrypted = dr.ReadColumn<bool>("is_encrypted");
            this.LastBackup = dr.ReadColumn<DateTime>("last_backup");
            this.LastFullBackup = dr.ReadColumn<DateTime>("last_full_backup");
            this.LastDiffBackup = dr.ReadColumn<DateTime>("last_diff_backup");
            this.LastLogBackup = dr.ReadColumn<DateTime>("last_log_backup");
            this.SuspectPageCount = dr.ReadColumn<short>("suspect_page_count");
            // LastDbccCheckdb is not read here and keeps its default, DateTime.MinValue, unless a
            // caller sets it afterwards.
            this.IsHadrReplica = dr.ReadColumn<bool>("is_hadr_replica");

            // Save the database file data.
            _files.Add(new DatabaseFiles_File(dr));  // must be ordered by database and file ID
        }

        /// <summary>
        /// Add more database files from another result row.
        /// </summary>
        /// <param name="dr"></param>
        internal void AddFile(SqlDataReader dr)
        {
            // Only the file columns are read from this row. Its database columns are assumed to
            // match the first row and are ignored.
            _files.Add(new DatabaseFiles_File(dr));  // must be ordered by database and file ID
        }
    }

    /// <summary>
    /// Represents a physical database file within DatabaseFiles_Database.
    /// </summary>
    internal class DatabaseFiles_File
    {
        /// <summary>
        /// The file_id value.
        /// </summary>
        public int FileID { get; private set; }

        /// <summary>
        /// The file_type value.
        /// </summary>
        public int Type { get; private set; }

        /// <summary>
        /// The OS file name.
        /// </summary>
        public string FileName { get; private set; }
        
        /// <summary>
        /// The SQL physical_name value, may be a UNC path.
        /// </summary>
        public string PhysicalName { get; private set; }

        /// <summary>
        /// The number of 8192 byte pages in the file.
        /// </summary>
        public long PageCount { get; private set; }

        /// <summary>
        /// The file size in mebibytes.
        /// </summary>
        public double SizeMB
        {
            get { return MathHelper.PageCountToMB(this.PageCount); }
        }

        /// <summary>
        /// The SQL file_state value.
        /// </summary>
        public byte State { get; private set; }

        /// <summary>
        /// Maximum allowed size in 8KB pages.
        /// </summary>
        public int MaxSize { get; private set; }

        /// <summary>
        /// Growth increment.
        /// </summary>
        public int Growth { get; private set; }
        
        /// <summary>
        /// True if the file size is extended by a percentage each growth event,
        /// or false if it's a fixed value in 8K pages.
        /// </summary>
        public bool IsPercentGrowth { get; private set; }

        /// <summary>
        /// Makes a file that carries only a size. All other properties keep their defaults, so
        /// FileID is 0 and the name fields are null.
        /// </summary>
        public DatabaseFiles_File(long pageCount)
        {
            this.PageCount = pageCount;
        }
        /// <summary>
        /// For results of running DatabaseFiles.SqlGetDatabases.
        /// </summary>
        /// <param name="dr"></param>
        public DatabaseFiles_File(SqlDataReader dr)
        {
            // The column names have a file_ prefix so they stay separate from the database-level
            // columns in the same joined row.
            this.FileID = dr.ReadColumn<int>("file_id");
            this.Type = dr.ReadColumn<int>("file_type");
            this.FileName = dr.ReadColumn<string>("file_name");
            this.PageCount = dr.ReadColumn<long>("file_page_count");
            this.PhysicalName = dr.ReadColumn<string>("file_physical_name");
            this.State = dr.ReadColumn<byte>("file_state");
            this.MaxSize = dr.ReadColumn<int>("max_size");
            this.Growth = dr.ReadColumn<int>("growth");
            this.IsPercentGrowth = dr.ReadColumn<bool>("is_percent_growth");
        }
    }
}

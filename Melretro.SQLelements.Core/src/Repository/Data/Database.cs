/*
 * Maps each row of a database result set onto a Database object and gathers all rows of a reader
 * into a DatabaseCollection. The collection constructor drives the reader forward and hands each
 * current row to the Database row constructor, which copies columns by name into properties. The
 * computed SizeMB and IsRemoved are then derived on demand from PageCount and Removed. Identity is
 * the ID together with Name, hashing uses ID alone, and Clone gives a field-by-field copy.
 */
namespace Melretro.SQLelements.Core.Repository.Data
{
    #region Usings

    using System;
    using System.Data.SqlClient;
    using System.Collections.Generic;

    using Melretro.SQLelements.Common.Extensions;
    using Melretro.SQLelements.Common.Helpers;
    using Melretro.SQLelements.Core.Interfaces;

    #endregion

    /// <summary>
    /// The Database class
    /// </summary>
    [Serializable]
    internal class Database : ICloneable, IDatabase
    {
        #region Properties

        public string Name { get; set; }

        public int ID { get; set; }

        public int InstanceID { get; set; }

        public bool Enabled { get; set; }

        public string InstanceName { get; set; }

        public int SqlID { get; set; }

        public int State { get; set; }

        public string Owner { get; set; }

        // Size is stored in pages
        // 1 page = 8K
        public long PageCount { get; set; }

        /// <summary>
        /// Recomputed from PageCount on every read and has no backing field, so it never goes out
        /// of step with PageCount and is not stored separately when the object is serialized.
        /// </summary>
        public double SizeMB
        {
            get { return MathHelper.PageCountToMB(PageCount); }
        }

        public bool SystemDatabase { get; set; }

        public DateTime CreateDate { get; set; }

        public byte CompatibilityLevel { get; set; }

        public string CollationName { get; set; }

        public byte UserAccess { get; set; }

        public bool IsReadOnly { get; set; }

        public bool IsAutoCloseOn { get; set; }

        public bool IsAutoShrinkOn { get; set; }

        public bool IsInStandby { get; set; }

        public bool IsCleanlyShutdown { get; set; }

        public byte SnapshotIsolationState { get; set; }

        public bool IsReadCommittedSnapshotOn { get; set; }

        public byte RecoveryModel { get; set; }

        public byte PageVerifyOption { get; set; }

        public bool IsAutoCreateStatsOn { get; set; }

        public bool IsAutoUpdateStatsOn { get; set; }

        public bool IsAutoUpdateStatsAsyncOn { get; set; }

        public bool IsEncrypted { get; set; }

        public DateTime LastBackup { get; set; }

        public DateTime LastFullBackup { get; set; }

        public DateTime LastDiffBackup { get; set; }

        public DateTime LastLogBackup { get; set; }

        public short SuspectPageCount { get; set; }

        public DateTime LastDbccCheckdb { get; set; }

        public DateTime LastUpdate { get; set; }

        public DateTime Found { get; set; }

        public DateTime Removed { get; set; }

        /// <summary>
        /// Determines if the database has been removed
        /// </summary>
        public bool IsRemoved
        {
            // Follows Removed on every get; to mark a database as removed, set Removed, since this
            // property has no setter.
            get { return Removed.IsValid(); }
        }


        // Runtime properties

        public int Availability { get; set; }

        public int Status { get; set; }

        public DateTime AvailabilityDate { get; set; }

        public long TransactionsPerSec { get; set; }

        public DateTime PerformanceDate { get; set; }
        #endregion



        #region Constructors

        public Database()
        {
        }

        /// <summary>
        /// Builds the object from the row the reader currently points at, so the caller must have
        /// called Read and got true first; columns are fetched by name, so their order in the
        /// result set does not matter.
        /// </summary>
        public Database(SqlDataReader r)
        {
            this.Name = r.ReadColumn<string>("name");
            this.Enabled = r.ReadColumn<bool>("enabled");
            this.ID = r.ReadColumn<int>("database_id");
            this.InstanceID = r.ReadColumn<int>("instance_id");
            this.InstanceName = r.ReadColumn<string>("instance_name");
            this.SqlID = r.ReadColumn<int>("sql_db_id");
            this.State = r.ReadColumn<int>("state");
            this.Owner = r.ReadColumn<string>("owner");
            this.PageCount = r.ReadColumn<long>("page_count");
            this.SystemDatabase = r.ReadColumn<bool>("sysdb");
            this.CreateDate = r.ReadColumn<DateTime>("create_date");
            this.CompatibilityLevel = r.ReadColumn<byte>("compatibility_level");
            this.CollationName = r.ReadColumn<string>("collation_name");
            this.UserAccess = r.ReadColumn<byte>("user_access");
            
            this.IsReadOnly = r.ReadColumn<bool>("is_read_only");
            this.IsAutoCloseOn = r.ReadColumn<bool>("is_auto_close_on");
            this.IsAutoShrinkOn = r.ReadColumn<bool>("is_auto_shrink_on");
            this.IsInStandby = r.ReadColumn<bool>("is_in_standby"); ;
            this.IsCleanlyShutdown = r.ReadColumn<bool>("is_cleanly_shutdown");
            this.SnapshotIsolationState = r.ReadColumn<byte>("snapshot_isolation_state");
            this.IsReadCommittedSnapshotOn = r.ReadColumn<bool>("is_read_committed_snapshot_on");
            this.RecoveryModel = r.ReadColumn<byte>("recovery_model");
            this.PageVerifyOption = r.ReadColumn<byte>("page_verify_option");
            this.IsAutoCreateStatsOn = r.ReadColumn<bool>("is_auto_create_stats_on");
            this.IsAutoUpdateStatsOn = r.ReadColumn<bool>("is_auto_update_stats_on");
            this.IsAutoUpdateStatsAsyncOn = r.ReadColumn<bool>("is_auto_update_stats_async_on");
            this.IsEncrypted = r.ReadColumn<bool>("is_encrypted");
            this.LastBackup = r.ReadColumn<DateTime>("last_backup");
            this.LastLogBackup = r.ReadColumn<DateTime>("last_log_backup");
            this.LastFullBackup = r.ReadColumn<DateTime>("last_full_backup");
            this.LastDiffBackup = r.ReadColumn<DateTime>("last_diff_backup");
            this.SuspectPageCount = r.ReadColumn<short>("suspect_page_count");
            this.LastDbccCheckdb = r.ReadColumn<DateTime>("last_dbcc_checkdb");

            // Runtime properties
            this.Availability = r.ReadColumn<int>("availability");
            this.Status = r.ReadColumn<int>("status");
            this.AvailabilityDate = r.ReadColumn<DateTime>("availability_date");
            this.TransactionsPerSec = r.ReadColumn<long>("transactions_per_sec");
            this.PerformanceDate = r.ReadColumn<DateTime>("performance_date");

            this.Found = r.ReadColumn<DateTime>("found");
            this.Removed = r.ReadColumn<DateTime>("removed");
            this.LastUpdate = r.ReadColumn<DateTime>("last_update");
        }

        #endregion

        #region ICloneable 

        /// <summary>
        /// Returns a shallow MemberwiseClone; every property here is a value type or a string, so
        /// changing the copy's properties leaves the original unchanged.
        /// </summary>
        public object Clone()
        {
            Database database = this.MemberwiseClone() as Database;
            return database;
        }

        #endregion

        /// <summary>
        /// Hashes on ID only, which stays consistent with Equals: two equal databases share an ID
        /// and so share a hash.
        /// </summary>
        public override int GetHashCode()
        {
            return this.ID.GetHashCode();
        }

        public override bool Equals(Object obj)
        {
            Database database = obj as Database;

            // For an argument that is not a Database this falls to object.Equals, which compares
            // references; since this instance is a Database and obj is not, the result is false,
            // null included.
            if (database == null)
                return base.Equals(obj);

            // Two rows with the same ID but different Name, e.g. ID 7 named "a" and ID 7 named
            // "b", are not equal even though they hash alike.
            return ID == database.ID && Name == database.Name;
        }
    }

    internal class DatabaseCollection :List<Database>
    {
        #region Constructor

        public DatabaseCollection()
        {
        }

        /// <summary>
        /// Advances the reader with Read until it returns false, adding one Database per row, so an
        /// empty result set yields an empty list and the reader is left past its last row; the
        /// reader is not closed here.
        /// </summary>
        public DatabaseCollection(SqlDataReader r): this()
        {
            while (r.Read())
            {
                this.Add(new Database(r));
            }
        }
        #endregion
    }
}

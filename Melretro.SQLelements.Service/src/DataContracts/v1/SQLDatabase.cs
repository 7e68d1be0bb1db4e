/*
 * Carries one stored database to the service's clients as a serializable data contract. A
 * parameterless constructor builds an empty object, and an internal constructor copies a
 * repository Database member by member. The only changed value is the instance ID, which is turned
 * into the unified instance ID. The DataMember Order values fix the position of each member in the
 * serialized form.
 */
using System;
using System.Runtime.Serialization;
using Melretro.SQLelements.Core;
using Melretro.SQLelements.Core.Repository.Data;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    /// <summary>
    /// One database of a monitored instance, with its settings, backups and latest availability.
    /// </summary>
    [DataContract]
    public class SQLDatabase
    {
        /// <summary>
        /// Builds an object with every member at its default value.
        /// </summary>
        public SQLDatabase()
        {
        }

        /// <summary>
        /// A null Database leaves every member at its default: for example, ID is 0, Name is null
        /// and every date is DateTime.MinValue.
        /// </summary>
        internal SQLDatabase(Database d)
        {
            if (d == null)
            {
                return;
            }

            ID = d.ID;
            Name = d.Name;
            // The repository's InstanceID is not copied as is. InstanceManager converts it to the
            // unified ID that clients see.
            UnifiedInstanceID = InstanceManager.GetUnifiedInstanceID(d.InstanceID);
            InstanceName = d.InstanceName;
            Enabled = d.Enabled;
            SqlID = d.SqlID;
            State = d.State;
            Owner = d.Owner;
            // PageCount and SizeMB are copied as stored, not recomputed from each other.
            PageCount = d.PageCount;
            SizeMB = d.SizeMB;
            SystemDatabase = d.SystemDatabase;
            CreateDate = d.CreateDate;
            CompatibilityLevel = d.CompatibilityLevel;
            CollationName = d.CollationName;
            UserAccess = d.UserAccess;
            IsReadOnly = d.IsReadOnly;
            IsAutoCloseOn = d.IsAutoCloseOn;
            IsAutoShrinkOn = d.IsAutoShrinkOn;
            IsInStandby = d.IsInStandby;
            IsCleanlyShutdown = d.IsCleanlyShutdown;
            SnapshotIsolationState = d.SnapshotIsolationState;
            IsReadCommittedSnapshotOn = d.IsReadCommittedSnapshotOn;
            RecoveryModel = d.RecoveryModel;
            PageVerifyOption = d.PageVerifyOption;
            IsAutoCreateStatsOn = d.IsAutoCreateStatsOn;
            IsAutoUpdateStatsOn = d.IsAutoUpdateStatsOn;
            IsAutoUpdateStatsAsyncOn = d.IsAutoUpdateStatsAsyncOn;
            IsEncrypted = d.IsEncrypted;
            // The backup and check dates are copied as stored, with no conversion.
            LastBackup = d.LastBackup;
            LastFullBackup = d.LastFullBackup;
            LastDiffBackup = d.LastDiffBackup;
            LastLogBackup = d.LastLogBackup;
            SuspectPageCount = d.SuspectPageCount;
            LastDbccCheckdb = d.LastDbccCheckdb;
            Availability = d.Availability;
            Status = d.Status;
            AvailabilityDate = d.AvailabilityDate;
            TransactionsPerSec = d.TransactionsPerSec;
            PerformanceDate = d.PerformanceDate;
            Found = d.Found;
            Removed = d.Removed;
            LastUpdate = d.LastUpdate;
        }

        /// <summary>
        /// Each DataMember takes a distinct Order, which fixes its place in the serialized output.
        /// A new member would take the next number, 43.
        /// </summary>
        [DataMember(Order = 1)]
        public int ID { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        /// <summary>
        /// The member is serialized under the name InstanceID but holds the unified ID set in the
        /// constructor, not the repository's own instance ID.
        /// </summary>
        [DataMember(Order = 3, Name = "InstanceID")]
        public int UnifiedInstanceID { get; set; }

        [DataMember(Order = 4)]
        public string InstanceName { get; set; }

        [DataMember(Order = 5)]
        public bool Enabled { get; set; }

        /// <summary>
        /// The database_id on the SQL Server instance itself.
        /// </summary>
        [DataMember(Order = 6)]
        public int SqlID { get; set; }

        /// <summary>
        /// This is copied as an int from the repository, without mapping to names.
        /// </summary>
        [DataMember(Order = 7)]
        public int State { get; set; }

        [DataMember(Order = 8)]
        public string Owner { get; set; }

        /// <summary>
        /// This holds the page count as stored, next to its size in MB.
        /// </summary>
        [DataMember(Order = 9)]
        public long PageCount { get; set; }

        [DataMember(Order = 10)]
        public double SizeMB { get; set; }

        [DataMember(Order = 11)]
        public bool SystemDatabase { get; set; }

        [DataMember(Order = 12)]
        public DateTime CreateDate { get; set; }

        [DataMember(Order = 13)]
        public byte CompatibilityLevel { get; set; }

        [DataMember(Order = 14)]
        public string CollationName { get; set; }

        [DataMember(Order = 15)]
        public byte UserAccess { get; set; }

        [DataMember(Order = 16)]
        public bool IsReadOnly { get; set; }

        [DataMember(Order = 17)]
        public bool IsAutoCloseOn { get; set; }

        [DataMember(Order = 18)]
        public bool IsAutoShrinkOn { get; set; }

        [DataMember(Order = 19)]
        public bool IsInStandby { get; set; }

        [DataMember(Order = 20)]
        public bool IsCleanlyShutdown { get; set; }

        [DataMember(Order = 21)]
        public byte SnapshotIsolationState { get; set; }

        [DataMember(Order = 22)]
        public bool IsReadCommittedSnapshotOn { get; set; }

        [DataMember(Order = 23)]
        public byte RecoveryModel { get; set; }

        [DataMember(Order = 24)]
        public byte PageVerifyOption { get; set; }

        [DataMember(Order = 25)]
        public bool IsAutoCreateStatsOn { get; set; }

        [DataMember(Order = 26)]
        public bool IsAutoUpdateStatsOn { get; set; }

        [DataMember(Order = 27)]
        public bool IsAutoUpdateStatsAsyncOn { get; set; }

        [DataMember(Order = 28)]
        public bool IsEncrypted { get; set; }

        [DataMember(Order = 29)]
        public DateTime LastBackup { get; set; }

        [DataMember(Order = 30)]
        public DateTime LastFullBackup { get; set; }

        [DataMember(Order = 31)]
        public DateTime LastDiffBackup { get; set; }

        [DataMember(Order = 32)]
        public DateTime LastLogBackup { get; set; }

        /// <summary>
        /// Stored as a short, as the repository's Database provides it.
        /// </summary>
        [DataMember(Order = 33)]
        public short SuspectPageCount { get; set; }

        [DataMember(Order = 34)]
        public DateTime LastDbccCheckdb { get; set; }

        /// <summary>
        /// Availability and Status are copied as plain ints from the repository's latest
        /// availability values.
        /// </summary>
        [DataMember(Order = 35)]
        public int Availability { get; set; }

        [DataMember(Order = 36)]
        public int Status { get; set; }

        [DataMember(Order = 37)]
        public DateTime AvailabilityDate { get; set; }

        /// <summary>
        /// The transaction rate is copied as a long from the repository's latest performance
        /// values, with PerformanceDate below.
        /// </summary>
        [DataMember(Order = 38)]
        public long TransactionsPerSec { get; set; }

        [DataMember(Order = 39)]
        public DateTime PerformanceDate { get; set; }

        [DataMember(Order = 40)]
        public DateTime Found { get; set; }

        [DataMember(Order = 41)]
        public DateTime Removed { get; set; }

        [DataMember(Order = 42)]
        public DateTime LastUpdate { get; set; }
    }
}

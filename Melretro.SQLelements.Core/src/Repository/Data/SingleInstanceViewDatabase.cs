/*
 * Carries one database row for the instance detail page, read by column name from a SqlDataReader.
 * The three MB sizes are not stored but computed on every read from the matching page counts
 * through MathHelper.PageCountToMB. Clone gives an independent copy, and equality follows the same
 * ID plus Name scheme as DatabaseSummary.
 */
using System;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;

namespace Melretro.SQLelements.Core.Repository.Data
{
    /// <summary>
    ///  Holds Database related info that the Instance detail page needs
    /// </summary>
    [Serializable()]
    internal class SingleInstanceViewDatabase : ICloneable
    {
        public string Name { get; set; }
        public int ID { get; set; }
        public int InstanceID { get; set; }
        public long PageCount { get; set; }
        /// <summary>
        /// No backing field exists, so any change to PageCount shows up here at once; DataSizeMB
        /// and LogSizeMB follow DataPageCount and LogPageCount the same way.
        /// </summary>
        public double SizeMB { get { return MathHelper.PageCountToMB(PageCount); } }
        public int State { get; set; }
        public bool SystemDatabase { get; set; }
        public bool Enabled { get; set; }
        public int Availability { get; set; }
        public DateTime AvailabilityDate { get; set; }
        public long DataPageCount { get; set; }
        public long LogPageCount { get; set; }
        public double DataSizeMB { get { return MathHelper.PageCountToMB(DataPageCount); } }
        public double LogSizeMB { get { return MathHelper.PageCountToMB(LogPageCount); } }
        public int AlertCount { get; set; }
        public long TransactionsPerSec { get; set; }
        public bool InstanceEnabled { get; set; }
        public byte RecoveryModel { get; set; }

        #region Constructor

        public SingleInstanceViewDatabase()
        { }

        /// <summary>
        /// The reader must already sit on a row; this constructor expects the name column as
        /// "name", not the "database_name" column that DatabaseSummary reads.
        /// </summary>
        public SingleInstanceViewDatabase(SqlDataReader r)
        {
            Name = r.ReadColumn<string>("name");
            ID = r.ReadColumn<int>("database_id");
            InstanceID = r.ReadColumn<int>("instance_id");
            PageCount = r.ReadColumn<long>("page_count");
            State = r.ReadColumn<int>("state");
            SystemDatabase = r.ReadColumn<bool>("sysdb");
            Enabled = r.ReadColumn<bool>("enabled");
            Availability = r.ReadColumn<int>("availability");
            AvailabilityDate = r.ReadColumn<DateTime>("availability_date");
            DataPageCount = r.ReadColumn<long>("data_page_count");
            LogPageCount = r.ReadColumn<long>("log_page_count");
            AlertCount = r.ReadColumn<int>("alert_count");
            TransactionsPerSec = r.ReadColumn<long>("transactions_per_sec");
            InstanceEnabled = r.ReadColumn<bool>("instance_enabled");
            RecoveryModel = r.ReadColumn<byte>("recovery_model");
        }

        #endregion

        /// <summary>
        /// MemberwiseClone copies each property, and all of them are value types or immutable
        /// strings, so changing the clone never alters the original; the as cast cannot yield null
        /// because the copy has the same runtime type.
        /// </summary>
        public object Clone()
        {
            SingleInstanceViewDatabase ret = this.MemberwiseClone() as SingleInstanceViewDatabase;
            return ret;
        }

        /// <summary>
        /// Hashing on ID alone stays consistent with Equals, which needs equal IDs before it
        /// compares names.
        /// </summary>
        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SingleInstanceViewDatabase);
        }

        public bool Equals(SingleInstanceViewDatabase obj)
        {
            // With a null argument, object.Equals compares this instance with null, which yields
            // false.
            if (obj == null) return base.Equals(obj);
            return ID == obj.ID && Name == obj.Name;
        }
    }
}

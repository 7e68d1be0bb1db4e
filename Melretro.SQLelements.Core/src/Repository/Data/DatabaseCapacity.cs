/*
 * Turns rows of database capacity samples into DatabaseCapacity objects, each holding data and log
 * page counts, percent used and a timestamp, and collects a reader's rows into a
 * DatabaseCapacityCollection. Megabyte sizes are derived from the page counts on each read, and
 * equality and hashing rest on ID alone.
 */
namespace Melretro.SQLelements.Core.Repository.Data
{
    #region Usings

    using System;
    using System.Data.SqlClient;
    using System.Collections.Generic;

    using Melretro.SQLelements.Common.Extensions;
    using Melretro.SQLelements.Common.Helpers;

    #endregion

    [Serializable]
    internal class DatabaseCapacity : ICloneable
    {
        #region Properties

        public int ID { get; set; }

        public int DatabaseId { get; set; }

        // Size is stored in pages
        // 1 page = 8K
        public long DataPageCount { get; set; }

        // Size is stored in pages
        // 1 page = 8K
        public long LogPageCount { get; set; }

        public double DataSizeMB
        {
            get { return MathHelper.PageCountToMB(DataPageCount); }
        }

        public double LogSizeMB
        {
            get { return MathHelper.PageCountToMB(LogPageCount); }
        }

        /// <summary>
        /// Holds -1 when the data_percent_used column was NULL; other values come straight from the
        /// column, so check for -1 before treating this as a percentage.
        /// </summary>
        public sbyte DataPercentUsed { get; set; }

        public sbyte LogPercentUsed { get; set; }

        public DateTime Timestamp { get; set; }

        #endregion

        #region Constructors

        public DatabaseCapacity()
        {
        }

        public DatabaseCapacity(SqlDataReader r)
        {
            this.ID = r.ReadColumn<int>("database_capacity_id");
            this.DatabaseId = r.ReadColumn<int>("database_id");
            this.DataPageCount = r.ReadColumn<long>("data_page_count");
            this.LogPageCount = r.ReadColumn<long>("log_page_count");
            // Tests for NULL before reading, so a missing percentage becomes the sentinel -1
            // rather than being passed to ReadColumn; e.g. NULL gives -1 and 42 gives 42.
            this.DataPercentUsed = r.IsDBNull("data_percent_used") ? (sbyte)-1 : r.ReadColumn<sbyte>("data_percent_used");
            this.LogPercentUsed = r.IsDBNull("log_percent_used") ? (sbyte)-1 : r.ReadColumn<sbyte>("log_percent_used");
            this.Timestamp = r.ReadColumn<DateTime>("timestamp");
        }

        #endregion

        #region ICloneable 

        public object Clone()
        {
            DatabaseCapacity capacity = this.MemberwiseClone() as DatabaseCapacity;
            return capacity;
        }
        #endregion

        public override int GetHashCode()
        {
            return this.ID.GetHashCode();
        }

        public override bool Equals(Object obj)
        {
            DatabaseCapacity capacity = obj as DatabaseCapacity;
            
            if (capacity == null)
                return base.Equals(obj);

            return ID == capacity.ID;
        }
    }

    internal class DatabaseCapacityCollection : List<DatabaseCapacity>
    {
        #region Constructor

        public DatabaseCapacityCollection()
        {
        }

        /// <summary>
        /// Reads every remaining row of the reader, one DatabaseCapacity each; rows the caller
        /// already stepped past with Read are not included.
        /// </summary>
        public DatabaseCapacityCollection(SqlDataReader r) : this()
        {
            while (r.Read())
            {
                this.Add(new DatabaseCapacity(r));
            }
        }

        #endregion
    }
}

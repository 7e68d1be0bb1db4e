/*
 * Turns rows of per-file capacity samples into DatabaseFileCapacity objects and gathers a reader's
 * rows into a DatabaseFileCapacityCollection. SizeMB is derived from PageCount on each read;
 * equality and hashing use ID alone.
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
    internal class DatabaseFileCapacity : ICloneable
    {
        #region Properties

        public int ID { get; set; }

        public int DatabaseFileId { get; set; }

        // Size is stored in pages
        // 1 page = 8K
        public long PageCount { get; set; }

        public double SizeMB
        {
            get { return MathHelper.PageCountToMB(PageCount); }
        }

        /// <summary>
        /// -1 stands for a NULL percent_used column; real values are copied as read.
        /// </summary>
        public sbyte PercentUsed { get; set; }

        public DateTime Timestamp { get; set; }

        #endregion

        #region Constructors

        public DatabaseFileCapacity()
        {
        }

        public DatabaseFileCapacity(SqlDataReader r)
        {
            this.ID = r.ReadColumn<int>("database_file_capacity_id");
            this.DatabaseFileId = r.ReadColumn<int>("database_file_id");
            this.PageCount = r.ReadColumn<long>("page_count");
            // The NULL check comes first so ReadColumn is only asked for a value that exists, e.g.
            // NULL gives -1 while 87 gives 87.
            this.PercentUsed = r.IsDBNull("percent_used") ? (sbyte)-1 : r.ReadColumn<sbyte>("percent_used");
            this.Timestamp = r.ReadColumn<DateTime>("timestamp");
        }

        #endregion

        #region ICloneable 

        public object Clone()
        {
            DatabaseFileCapacity capacity = this.MemberwiseClone() as DatabaseFileCapacity;
            return capacity;
        }

        #endregion

        public override int GetHashCode()
        {
            return this.ID.GetHashCode();
        }

        /// <summary>
        /// Only ID is compared, so two samples with the same ID but different PageCount or
        /// Timestamp count as equal.
        /// </summary>
        public override bool Equals(Object obj)
        {
            DatabaseFileCapacity fileCapacity = obj as DatabaseFileCapacity;

            if (fileCapacity == null)
                return base.Equals(obj);

            return ID == fileCapacity.ID;
        }
    }

    internal class DatabaseFileCapacityCollection : List<DatabaseFileCapacity>
    {
        #region Constructor

        public DatabaseFileCapacityCollection()
        {
        }

        /// <summary>
        /// Reads until the reader is exhausted, one object per row.
        /// </summary>
        public DatabaseFileCapacityCollection(SqlDataReader r) : this()
        {
            while (r.Read())
            {
                this.Add(new DatabaseFileCapacity(r));
            }
        }

        #endregion
    }
}

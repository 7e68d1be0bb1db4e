/*
 * Maps rows of instance-wide capacity samples, with database count, data and log page counts and a
 * timestamp, onto InstanceCapacity objects and collects a reader's rows into an
 * InstanceCapacityCollection. Sizes in megabytes are derived from the page counts on each read,
 * and equality and hashing rest on ID alone.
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
    internal class InstanceCapacity : ICloneable
    {
        #region Properties

        public int ID { get; set; }

        public int InstanceId { get; set; }

        public int DatabaseCount { get; set; }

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

        public DateTime Timestamp { get; set; }

        #endregion

        #region Constructors

        public InstanceCapacity()
        {
        }

        public InstanceCapacity(SqlDataReader r)
        {
            this.ID = r.ReadColumn<int>("instance_capacity_id");
            this.InstanceId = r.ReadColumn<int>("instance_id");
            // The column is read as a byte and widened to the int property, so a count from this
            // path always lies between 0 and 255.
            this.DatabaseCount = r.ReadColumn<byte>("database_count");
            this.DataPageCount = r.ReadColumn<long>("data_page_count");
            this.LogPageCount = r.ReadColumn<long>("log_page_count");
            this.Timestamp = r.ReadColumn<DateTime>("timestamp");
        }

        /// <summary>
        /// Shallow copy; all properties are value types, so the copy is fully independent.
        /// </summary>
        public object Clone()
        {
            InstanceCapacity capacity = this.MemberwiseClone() as InstanceCapacity;
            return capacity;
        }

        public override int GetHashCode()
        {
            return this.ID.GetHashCode();
        }

        public override bool Equals(Object obj)
        {
            InstanceCapacity capacity = obj as InstanceCapacity;

            if (capacity == null)
                return base.Equals(obj);

            // Only ID is compared, matching GetHashCode, which also uses ID alone.
            return ID == capacity.ID;
        }
        #endregion
    }

    internal class InstanceCapacityCollection :List<InstanceCapacity>
    {
        #region Constructor

        public InstanceCapacityCollection()
        {
        }

        /// <summary>
        /// Consumes all remaining rows of the reader.
        /// </summary>
        public InstanceCapacityCollection(SqlDataReader r): this()
        {
            while (r.Read())
            {
                this.Add(new InstanceCapacity(r));
            }
        }
        #endregion
    }
}

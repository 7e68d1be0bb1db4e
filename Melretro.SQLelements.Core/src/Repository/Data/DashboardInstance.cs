/*
 * Holds one SQL Server instance's dashboard row: name, identity, enabled flag, response time,
 * availability, database totals and inventory text. It is filled from a SqlDataReader row by
 * column name, or set through its properties. Database size in megabytes is not stored but derived
 * from the page count each time it is read. Clone gives a fully independent copy because every
 * stored member is a value type or an immutable string. Equality and hashing both rest on the
 * instance identity.
 */
using System;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;

namespace Melretro.SQLelements.Core.Repository.Data
{
    // ReSharper disable PropertyCanBeMadeInitOnly.Global
    [Serializable]
    internal class DashboardInstance : ICloneable
    {
        public string Name { get; set; }
        public int ID { get; set; }
        public bool Enabled { get; set; }

        #region performance

        public long ResponseTime { get; set; }

        #endregion

        #region availability

        public int Availability { get; set; }
        public DateTime AvailabilityDate { get; set; }

        #endregion

        #region size

        public int TotalDatabaseCount { get; set; }
        public long TotalDatabasePageCount { get; set; }
        /// <summary>
        /// Computed on every get, so it follows any later change to TotalDatabasePageCount and is
        /// never serialized as a separate value.
        /// </summary>
        public double TotalDatabaseSizeMB { get { return MathHelper.PageCountToMB(TotalDatabasePageCount); } }

        #endregion

        #region inventory

        public string SqlVersion { get; set; }
        public string SqlEdition { get; set; }
        public string Owner { get; set; }
        public string Location { get; set; }
        public bool Clustered { get; set; }

        #endregion

        public DashboardInstance() { }

        /// <summary>
        /// Reads the reader's current row, so Read must already have returned true, and each column
        /// name here must match one the query returns.
        /// </summary>
        public DashboardInstance(SqlDataReader r)
        {
            Name = r.ReadColumn<string>("name");
            ID = r.ReadColumn<int>("instance_id");
            Enabled = r.ReadColumn<bool>("enabled");
            ResponseTime = r.ReadColumn<long>("response_time");
            Availability = r.ReadColumn<int>("availability");
            AvailabilityDate = r.ReadColumn<DateTime>("availability_date");
            TotalDatabaseCount = r.ReadColumn<int>("total_database_count");
            TotalDatabasePageCount = r.ReadColumn<long>("total_database_page_count");
            SqlVersion = r.ReadColumn<string>("sql_version");
            SqlEdition = r.ReadColumn<string>("sql_edition");
            Owner = r.ReadColumn<string>("owner");
            Location = r.ReadColumn<string>("location");
            Clustered = r.ReadColumn<bool>("clustered");
        }

        public object Clone()
        {
            var obj = MemberwiseClone() as DashboardInstance;
            return obj;
        }

        /// <summary>
        /// Uses ID alone, which keeps it consistent with Equals: objects that Equals matches share
        /// an ID and therefore a hash.
        /// </summary>
        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DashboardInstance);
        }

        public bool Equals(DashboardInstance obj)
        {
            // Also reached when Equals(object) got an argument of another type, because its as
            // cast yields null; base.Equals(null) then returns false.
            if (obj == null)
                return base.Equals(obj);

            return ID == obj.ID && Name == obj.Name;
        }
    }
    // ReSharper restore PropertyCanBeMadeInitOnly.Global
}

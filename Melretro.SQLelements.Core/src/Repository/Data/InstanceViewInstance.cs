/*
 * Holds one row describing a SQL Server instance and its host, either filled column by column from
 * an open SqlDataReader or left empty by the parameterless constructor. The database size in MB is
 * derived on each read from the stored page count, so only the page count needs setting. Copies
 * are shallow member-wise clones. Equality compares ID and Name, while the hash uses ID alone.
 */
using System;
using System.Data;
using System.Data.SqlClient;

using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;

namespace Melretro.SQLelements.Core.Repository.Data
{
    [Serializable]
    internal class InstanceViewInstance : ICloneable
    {
        public Int32 ID { get; set; }
        public String Name { get; set; }
        public Int64 ResponseTime { get; set; }
        public String SqlVersion { get; set; }
        public String SqlEdition { get; set; }
        public Int32 TotalDatabaseCount { get; set; }
        public Int64 TotalDatabasePageCount { get; set; }
        /// <summary>
        /// Has no setter and is recomputed through MathHelper.PageCountToMB on every read, so it
        /// always tracks the current TotalDatabasePageCount.
        /// </summary>
        public Double TotalDatabaseSizeMB
        {
            get { return MathHelper.PageCountToMB(this.TotalDatabasePageCount); }
        }
        public String Owner { get; set; }
        public String Location { get; set; }
        public DateTime FirstDiscovered { get; set; }
        public DateTime LastDiscovered { get; set; }
        public Int32 Availability { get; set; }
        public DateTime AvailabilityDate { get; set; }
        public Boolean Enabled { get; set; }
        public Boolean Clustered { get; set; }
        public Int32 HostID { get; set; }
        public String HostName { get; set; }
        public String HostDomain { get; set; }
        public String HostCpuName { get; set; }
        public Int32 HostPhysicalCores { get; set; }
        public Int32 HostLogicalCores { get; set; }
        public Boolean? HostIsVirtual { get; set; }

        public InstanceViewInstance()
        {
        }

        /// <summary>
        /// Reads the reader's current row, so the caller must already have advanced it with Read();
        /// every listed column name must exist in the result set.
        /// </summary>
        public InstanceViewInstance(SqlDataReader r)
        {
            this.ID = r.ReadColumn<Int32>("instance_id");
            this.Name = r.ReadColumn<String>("name");
            this.ResponseTime = r.ReadColumn<long>("response_time");
            this.SqlVersion = r.ReadColumn<String>("sql_version");
            this.SqlEdition = r.ReadColumn<String>("sql_edition");
            this.TotalDatabaseCount = r.ReadColumn<Int32>("total_database_count");
            this.TotalDatabasePageCount = r.ReadColumn<long>("total_database_page_count");
            this.Owner = r.ReadColumn<String>("owner");
            this.Location = r.ReadColumn<String>("location");
            this.FirstDiscovered = r.ReadColumn<DateTime>("first_discovered");
            this.LastDiscovered = r.ReadColumn<DateTime>("last_discovered");
            this.Availability = r.ReadColumn<Int32>("availability");
            this.AvailabilityDate = r.ReadColumn<DateTime>("availability_date");
            this.Enabled = r.ReadColumn<Boolean>("enabled");
            this.Clustered = r.ReadColumn<Boolean>("clustered");
            this.HostID = r.ReadColumn<Int32>("hostid");
            this.HostName = r.ReadColumn<String>("hostname");
            this.HostDomain = r.ReadColumn<String>("host_domain");
            this.HostCpuName = r.ReadColumn<String>("host_cpu_name");
            this.HostPhysicalCores = r.ReadColumn<Int32>("host_physical_cores");
            this.HostLogicalCores = r.ReadColumn<Int32>("host_logical_cores");
            // DBNull is checked first so that an unknown virtualisation state stays null instead
            // of being read as a Boolean, keeping "unknown" distinct from false.
            this.HostIsVirtual = r.IsDBNull("host_is_virtual") ? null as Boolean? : r.ReadColumn<Boolean>("host_is_virtual");
        }

        #region ICloneable

        /// <summary>
        /// A shallow copy is enough because every property is a value type, a nullable value type
        /// or an immutable string, so changing the copy leaves the original untouched.
        /// </summary>
        public object Clone()
        {
            InstanceViewInstance iv = this.MemberwiseClone() as InstanceViewInstance;
            return iv;
        }

        #endregion

        /// <summary>
        /// Using only ID keeps the hash consistent with Equals, since objects that compare equal
        /// always share an ID.
        /// </summary>
        public override int GetHashCode()
        {
            return this.ID.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as InstanceViewInstance);
        }

        public bool Equals(InstanceViewInstance obj)
        {
            // A null argument, including a non-matching type turned into null by the cast in
            // Equals(object), falls back to object.Equals, which returns false here.
            if (obj == null) return base.Equals((object)obj);

            return (this.ID == obj.ID) && (this.Name == obj.Name);
        }
    }
}

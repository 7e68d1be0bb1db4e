/*
 * Shapes one dashboard row for a monitored SQL Server instance into a data contract and adds
 * values derived for display. The constructor copies the stored fields from DashboardInstance and
 * maps its ID through InstanceManager.GetUnifiedInstanceID. It then computes three extra values:
 * the database size in megabytes from the page count, a display form of the version string, and an
 * instance state from availability and response time. ToDashboardInstance copies only the stored
 * fields back, so the three derived values are worked out again on each construction rather than
 * carried. Equality uses just the unified ID and the name.
 */
using System;
using System.Runtime.Serialization;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core;
using Melretro.SQLelements.Core.Enums;
using Melretro.SQLelements.Core.Repository.Data;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [DataContract]
    public class WebDashboardInstance
    {
        public WebDashboardInstance()
        {
            
        }

        /// <summary>
        /// A null row gives an object with defaults: ID 0, null strings, false flags and
        /// DateTime.MinValue for AvailabilityDate.
        /// </summary>
        internal WebDashboardInstance(DashboardInstance di)
        {
            if (di == null)
            {
                return;
            }

            // Here the row's own ID is the instance ID, whereas the other contracts read a
            // separate InstanceID field.
            UnifiedInstanceID = InstanceManager.GetUnifiedInstanceID(di.ID);

            Name = di.Name;
            Enabled = di.Enabled;
            ResponseTime = di.ResponseTime;
            Availability = di.Availability;
            AvailabilityDate = di.AvailabilityDate;
            TotalDatabaseCount = di.TotalDatabaseCount;
            TotalDatabasePageCount = di.TotalDatabasePageCount;
            // Worked out from the same page count copied above, so TotalDatabasePageCount and
            // TotalDatabaseSizeMB always describe the same total.
            TotalDatabaseSizeMB = Common.Helpers.MathHelper.PageCountToMB(di.TotalDatabasePageCount);
            SqlVersion = di.SqlVersion;
            SqlEdition = di.SqlEdition;

            Owner = di.Owner;
            Location = di.Location;
            Clustered = di.Clustered;

            // Computed from SqlVersion, which is also kept above in raw form.
            DisplaySqlVersion = SqlServerVersion.ToDisplayVersion(di.SqlVersion);
            
            // The converter's result is stored as its integer value, so clients receive a number
            // rather than the enum type.
            InstanceState = (int) InstanceStateConverter.ToInstanceState(di.Availability, di.ResponseTime);
        }

        /// <summary>
        /// Serialized under the name ID, while the property holds the unified instance ID.
        /// </summary>
        [DataMember(Order = 1, Name="ID")]
        public int UnifiedInstanceID { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        /// <summary>
        /// This and the following members set no Order, so DataContractSerializer writes them
        /// alphabetically ahead of ID and Name.
        /// </summary>
        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public long ResponseTime { get; set; }

        [DataMember]
        public int Availability { get; set; }

        [DataMember]
        public DateTime AvailabilityDate { get; set; }

        [DataMember]
        public int TotalDatabaseCount { get; set; }

        [DataMember]
        public long TotalDatabasePageCount { get; set; }

        [DataMember]
        public double TotalDatabaseSizeMB { get; set; }

        [DataMember]
        public string SqlVersion { get; set; }

        [DataMember]
        public string SqlEdition { get; set; }

        [DataMember]
        public string DisplaySqlVersion { get; set; }

        [DataMember]
        public int InstanceState { get; set; }

        [DataMember]
        public string Owner { get; set; }

        [DataMember]
        public string Location { get; set; }

        [DataMember]
        public bool Clustered { get; set; }

        /// <summary>
        /// TotalDatabaseSizeMB, DisplaySqlVersion and InstanceState are not set on the result; only
        /// the stored fields and the ID, converted back through GetProductInstanceID, are passed
        /// on.
        /// </summary>
        internal DashboardInstance ToDashboardInstance()
        {
            return new DashboardInstance
                       {
                           ID = InstanceManager.GetProductInstanceID(UnifiedInstanceID),
                           Name = Name,
                           Enabled = Enabled,
                           ResponseTime = ResponseTime,
                           Availability = Availability,
                           AvailabilityDate = AvailabilityDate,
                           TotalDatabaseCount = TotalDatabaseCount,
                           TotalDatabasePageCount = TotalDatabasePageCount,
                           SqlVersion = SqlVersion,
                           SqlEdition = SqlEdition,
                           Owner = Owner,
                           Location = Location,
                           Clustered = Clustered
                       };
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as WebDashboardInstance);
        }

        public bool Equals(WebDashboardInstance obj)
        {
            if (obj == null)
            {
                return base.Equals(obj);
            }

            // Only ID and Name count, so two rows for the same instance compare equal even with
            // different availability, response time or sizes.
            return UnifiedInstanceID == obj.UnifiedInstanceID
                && Name == obj.Name;
        }

        public override int GetHashCode()
        {
            // Equal rows have equal names, so a hash on Name alone agrees with Equals.
            return Name.GetHashCode();
        }
    }
}

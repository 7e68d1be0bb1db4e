/*
 * Builds the serializable overview of one monitored SQL Server instance from a repository
 * Instance. The constructor copies identity, dates, version, ownership and response-time data, and
 * embeds a full SQLInstance built from the same record. It also derives display text: the
 * authentication mode from the integrated-security flag, a display version, a numeric instance
 * state from availability and response time, and a status description. Counts, sizes, memory
 * settings, cluster node fields, configuration, collation and uptime are not set here and stay at
 * their defaults unless assigned after construction.
 */
using System;
using System.Runtime.Serialization;

using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Common.Extensions;

using Melretro.SQLelements.Core;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Enums;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [DataContract]
    public class SQLInstanceOverview
    {
        public SQLInstanceOverview()
        { }

        internal SQLInstanceOverview(Instance i)
        {
            // A null instance leaves every member at its default, including a null Instance.
            if (i == null)
                return;

            // The exposed ID is the unified instance id rather than the raw repository ID.
            UnifiedInstanceID = InstanceManager.GetUnifiedInstanceID(i.ID);
            SQLServerName = i.Name;
            RegisteredDate = i.RegisteredDate;
            LastUpdate = i.LastUpdate;
            FirstDiscovered = i.FirstDiscovered;
            LastDiscovered = i.LastDiscovered;
            SqlVersion = i.SqlVersion;
            SqlEdition = i.SqlEdition;
            Owner = i.Owner;
            Location = i.Location;
            Comments = i.Comments;
            Clustered = i.Clustered;
            ResponseTime = i.ResponseTime;
            Instance = new SQLInstance(i);

            // True means Windows-only login wording; false produces the mixed-mode wording.
            AuthenticationMode = i.IsIntegratedSecurityOnly ? "Windows Authentication mode" : "SQL Server and Windows Authentication mode";

            // Any exception in this block is discarded. A failure in version formatting or
            // availability conversion leaves that field and every later one in the block at null
            // or 0, while the members set above stay populated.
            try
            {
                DisplaySqlVersion = SqlServerVersion.ToDisplayVersion(i.SqlVersion);
                // Stored as the integer value of the state returned by InstanceStateConverter,
                // which combines availability with response time.
                InstanceState = (int)InstanceStateConverter.ToInstanceState(i.Availability, i.ResponseTime);
                InstanceAvailability ia = (InstanceAvailability)i.Availability;
                // A nonzero availability code is appended in parentheses, so code 5 gives the
                // description followed by " (5)". Code 0 shows the description alone.
                if (i.AvailabilityCode != 0)
                    StatusDescription = string.Format("{0} ({1})", ia.GetDescription(), i.AvailabilityCode);
                else
                    StatusDescription = ia.GetDescription();
            }
            catch { }
        }

        /// <summary>
        /// Only ID and SQLServerName carry explicit Order values; the other members have none.
        /// </summary>
        [DataMember(Name = "ID", Order = 1)]
        public int UnifiedInstanceID { get; set; }
        [DataMember(Order = 2)]
        public string SQLServerName { get; set; }
        [DataMember]
        public DateTime RegisteredDate { get; set; }
        [DataMember]
        public DateTime LastUpdate { get; set; }
        [DataMember]
        public DateTime FirstDiscovered { get; set; }
        [DataMember]
        public DateTime LastDiscovered { get; set; }
        [DataMember]
        public string DisplaySqlVersion { get; set; }
        [DataMember]
        public int InstanceState { get; set; }
        [DataMember]
        public string SqlVersion { get; set; }
        [DataMember]
        public string SqlEdition { get; set; }
        [DataMember]
        public string Owner { get; set; }
        [DataMember]
        public string Location { get; set; }
        [DataMember]
        public string Comments { get; set; }
        [DataMember]
        public string StatusDescription { get; set; }
        /// <summary>
        /// This member and those after it, apart from Clustered, Instance, ResponseTime and
        /// AuthenticationMode, are not assigned by the constructor.
        /// </summary>
        [DataMember]
        public int UptimePercent { get; set; }
        [DataMember]
        public long ResponseTime { get; set; }
        [DataMember]
        public int HealthRecommendationCount { get; set; }
        [DataMember]
        public int DatabaseRecommendationCount { get; set; }
        [DataMember]
        public int DatabaseCount { get; set; }
        [DataMember]
        public int DisabledDatabaseCount { get; set; }
        [DataMember]
        public long TotalDataPageCount { get; set; }
        [DataMember]
        public long TotalLogPageCount { get; set; }
        [DataMember]
        public double TotalDataSizeMB { get; set; }
        [DataMember]
        public double TotalLogSizeMB { get; set; }
        [DataMember]
        public int MaxServerMemory { get; set; }
        [DataMember]
        public int MinServerMemory { get; set; }
        [DataMember]
        public bool Clustered { get; set; }
        [DataMember]
        public string ActiveServer { get; set; }
        [DataMember]
        public string PassiveServer { get; set; }
        [DataMember]
        public int ActiveServerID { get; set; }
        [DataMember]
        public int PassiveServerID { get; set; }
        [DataMember]
        public SQLInstance Instance { get; set; }
        [DataMember]
        public string AuthenticationMode { get; set; }
        [DataMember]
        public SQLInstanceConfigurationCollection Configuration { get; set; }
        [DataMember]
        public string Collation { get; set; }
    }
}

/*
 * Turns a core environment overview into a serializable set of counters for the web layer. The
 * constructor copies the instance, database, server, page and alert counts and derives megabyte
 * sizes from the page counts. It reads the auto-register setting from ProductConfig and calls
 * UpdateLicenseCounts last, because that method reads InstanceCount. The license fields start at
 * -1 and get real values only when a current license exists and is not unlimited. Any exception
 * raised there is logged, and whatever values were set so far are kept.
 */
using System;
using System.Runtime.Serialization;

using Melretro.SQLelements.Core;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Licensing;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;
using TracerX;


namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [DataContract]
    public class WebEnvironmentOverview
    {
        public WebEnvironmentOverview()
        { }

        /// <summary>
        /// ProductConfig Overview Counters
        /// </summary>

        internal WebEnvironmentOverview(EnvironmentOverview eo)
        {
            // A null overview returns before UpdateLicenseCounts runs, so the license fields stay
            // 0 rather than -1.
            if (eo == null)
                return;

            this.InstanceCount = eo.InstanceCount;
            this.DisabledInstanceCount = eo.DisabledInstanceCount;
            this.DiscoveredInstanceCount = eo.DiscoveredInstanceCount;
            this.InstanceUpCount = eo.UpInstanceCount;
	        this.InstanceDownCount = eo.DownInstanceCount;
			this.DatabaseCount = eo.DatabaseCount;
			this.DisabledDatabaseCount = eo.DisabledDatabaseCount;
			this.ServerCount = eo.ServerCount;
            this.TotalDataPageCount = eo.TotalDataPageCount;
            this.TotalLogPageCount = eo.TotalLogPageCount;
			this.TotalDataSizeMB = MathHelper.PageCountToMB(eo.TotalDataPageCount);
			this.TotalLogSizeMB = MathHelper.PageCountToMB(eo.TotalLogPageCount);
			this.AlertCount = eo.AlertCount;
            this.CriticalInstanceCount = eo.CriticalInstanceCount;
            this.WarningInstanceCount = eo.WarningInstanceCount;
            this.DatabaseAlertCount = eo.DatabaseAlertCount;
            this.DatabasesWithAlerts = eo.DatabasesWithAlerts;
            // This value comes from the global configuration, not from the overview passed in.
            this.AutoRegisterDiscoveredInstances = ProductConfig.AutoRegisterDiscoveredInstances;
            // Must run after InstanceCount is assigned above, since the license arithmetic reads
            // it.
            UpdateLicenseCounts();
        }

        private void UpdateLicenseCounts()
        {
            // Setting -1 in all three fields marks them as not applicable. They stay -1 when there
            // is no license, when the license is unlimited, or when an exception is thrown before
            // the assignments below.
            LicenseCountTotal = LicenseCountAvailable = LicenseCountUsed = -1; // Display N/A
            try
            {
                // Check for license
                LicenseSummary l = LicenseManager.CurrentLicense;
                // Without a current license there is nothing to count, so the -1 markers remain.
                if(l.IsNull())
                {
                    return;
                }

                // Do not count monitored instances against the license counts if we have an Unlimited license.
                if (l.IsUnlimited)
                {
                    return;
                }

                // Calculate license counts
				LicenseCountUsed = InstanceCount;
                // For example, 10 licensed servers and 7 instances give Used 7, Total 10 and
                // Available 3. Available is not clamped, so 12 instances against 10 licenses give
                // -2.
                LicenseCountTotal = l.LicensedServers;
				LicenseCountAvailable = l.LicensedServers - InstanceCount;
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so a licensing failure does not stop the
                // overview from being built.
                ExceptionLogger.Log("WebEnvironmentOverview.UpdateLicenseCounts() Exception!", ex);
            }
        }

        [DataMember]
        public int InstanceCount { get; set; }

        [DataMember]
        public int DisabledInstanceCount { get; set; }

        [DataMember]
        public int DiscoveredInstanceCount { get; set; }

		[DataMember]
		public int DatabaseCount { get; set; }

		[DataMember]
		public int DisabledDatabaseCount { get; set; }

	    [DataMember]
	    public int ServerCount { get; set; }

		[DataMember]
		public long TotalDataPageCount { get; set; }

		[DataMember]
		public long TotalLogPageCount { get; set; }

		[DataMember]
		public double TotalDataSizeMB { get; set; }

		[DataMember]
		public double TotalLogSizeMB { get; set; }

        [DataMember]
        public int AlertCount { get; set; }

        [DataMember]
        public int CriticalInstanceCount { get; set; }

        [DataMember]
        public int WarningInstanceCount { get; set; }

        [DataMember]
        public int InstanceDownCount { get; set; }

        [DataMember]
        public int InstanceUpCount { get; set; }

        [DataMember]
        public int DatabaseAlertCount { get; set; }

        [DataMember]
        public int DatabasesWithAlerts { get; set; }    


        /// <summary>
        /// Other namedProps
        /// </summary>
     
        [DataMember]
        public int LicenseCountTotal { get; set; }
            
        [DataMember]
        public int LicenseCountAvailable { get; set; }

        [DataMember]
        public int LicenseCountUsed { get; set; }
        
        [DataMember]
        public bool AutoRegisterDiscoveredInstances { get; set; }


    }//end EnvironmentOverview object
}

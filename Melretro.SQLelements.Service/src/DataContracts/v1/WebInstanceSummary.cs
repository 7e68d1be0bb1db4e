/*
 * Converts core instance summaries into serializable web rows and returns them together with a
 * total entry count. WebInstanceSummaryCollection builds one WebInstanceSummary per input element.
 * Each of those constructors maps the instance ID through InstanceManager and describes
 * availability as text. It also adds data and log pages together for the total size and derives a
 * state code from availability and response time.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

using Melretro.SQLelements.Core;
using Melretro.SQLelements.Core.Enums;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.SerializableObjects;
using Melretro.SQLelements.Service.Helpers;

using TracerX;


namespace Melretro.SQLelements.Service.DataContracts.v1
{
	 //
	 // SelectFilteredInstancesResult
	 //
	 [DataContract]
	 public class SelectFilteredInstancesResult
	 {
		 // ------------
		 // Data Members
		 // ------------
		 [DataMember]
		 public WebInstanceSummaryCollection Instances { get; set; }

         [DataMember]
         public int TotalNumberOfEntries { get; set; }


		 // ------
		 // Public
		 // ------
		 public SelectFilteredInstancesResult()
		 { }
	 }

    //
    // WebInstanceSummary
    //
    [DataContract]
    public class WebInstanceSummary
    {
        public WebInstanceSummary()
        { }

		internal WebInstanceSummary(InstanceSummary s)
        {
            // A null source yields an object that keeps all its default values.
            if (s == null)
                return;

            this.Name = s.Name;
            this.UnifiedInstanceID = InstanceManager.GetUnifiedInstanceID(s.ID);
            this.Enabled = s.Enabled;
            // Status uses the InstanceAvailability description, while the raw integer is kept in
            // Availability.
            this.Status = ((InstanceAvailability)s.Availability).GetDescription();
            this.Availability = s.Availability;
	        this.DatabaseCount = s.DatabaseCount;
	        this.DisabledDatabaseCount = s.DisabledDatabaseCount;
			this.SqlVersion = s.SqlVersion;
			// The total size converts data plus log pages together. For example, 100 data pages
			// and 20 log pages are converted as 120 pages.
			this.TotalDatabaseSizeBytes = MathHelper.PageCountToBytes(s.TotalDataPageCount + s.TotalLogPageCount);
			this.TotalDataSizeBytes = MathHelper.PageCountToBytes(s.TotalDataPageCount);
			this.TotalLogSizeBytes = MathHelper.PageCountToBytes(s.TotalLogPageCount);
			this.TotalDatabaseSizeMB = MathHelper.PageCountToMB(s.TotalDataPageCount + s.TotalLogPageCount);
			this.TotalDataSizeMB = MathHelper.PageCountToMB(s.TotalDataPageCount);
			this.TotalLogSizeMB = MathHelper.PageCountToMB(s.TotalLogPageCount);
	        this.ResponseTime = s.ResponseTime;
	        this.Transactions = s.Transactions;
			this.TransactionsPerSec = s.TransactionsPerSec;
			// The state comes from InstanceStateConverter using the raw availability and response
			// time. It is stored as an int so it serializes as a number.
			this.InstanceState = (int)InstanceStateConverter.ToInstanceState(s.Availability, s.ResponseTime);
        }


		[DataMember(Order = 1)] 
        public string Name { get; set; }

        /// <summary>
        /// Serialized under the name ID and placed second, directly after Name.
        /// </summary>
        [DataMember(Order = 2, Name = "ID")]
        public int UnifiedInstanceID { get; set; }

        [DataMember]
        public int Availability { get; set; }

        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public string Status { get; set; }

        [DataMember]
		public int DatabaseCount { get; set; }

		[DataMember]
		public int DisabledDatabaseCount { get; set; }

        [DataMember]
        public string SqlVersion { get; set; }

        [DataMember]
        public long TotalDatabaseSizeBytes { get; set; }

		[DataMember]
	public long TotalDataSizeBytes { get; set; }

		[DataMember]
		public long TotalLogSizeBytes { get; set; }

		[DataMember]
		public double TotalDatabaseSizeMB { get; set; }

		[DataMember]
		public double TotalDataSizeMB { get; set; }

		[DataMember]
		public double TotalLogSizeMB { get; set; }

		[DataMember] 
		public long ResponseTime { get; set; }

		[DataMember] 
		public long Transactions { get; set; }

		[DataMember]
		public long TransactionsPerSec { get; set; }

        [DataMember] 
        public int InstanceState { get; set; }
    }


    // ----------
    // Collection
    // ----------
    [CollectionDataContract]
    public class WebInstanceSummaryCollection : List<WebInstanceSummary>
    {
        public WebInstanceSummaryCollection()
        { }

		internal WebInstanceSummaryCollection(IEnumerable<InstanceSummary> c)
        {
			// Null or empty input gives an empty collection.
			if (c.IsNullOrEmpty())
				return;

			foreach (InstanceSummary i in c)
				this.Add(new WebInstanceSummary(i));
        }
    }


}

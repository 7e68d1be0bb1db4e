/*
 * Converts core database summaries into serializable web objects, and wraps them in a collection
 * and a result type. WebDatabaseSummaryCollection walks an input sequence and builds one
 * WebDatabaseSummary per element. Each of those constructors copies the identifying and status
 * fields and turns the page counts into byte and megabyte sizes through MathHelper.
 * SelectFilteredInstanceDatabasesResult pairs such a collection with a separate total entry count.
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
    // WebDatabaseSummary
    //
    [DataContract]
    public class WebDatabaseSummary
    {
        public WebDatabaseSummary()
        { }

		internal WebDatabaseSummary(DatabaseSummary s)
		{
			// A null source leaves every property at its default, so the collection still adds a
			// default entry for a null element.
			if (s == null)
				return;

			this.Name = s.Name;
			this.InstanceName = s.InstanceName;
			this.ID = s.ID;
			// The core instance ID is mapped through InstanceManager before it is exposed.
			this.UnifiedInstanceID = InstanceManager.GetUnifiedInstanceID(s.InstanceID);
			this.Enabled = s.Enabled;
			// Status holds the description text of the DatabaseAvailability value, while
			// Availability keeps the raw integer.
			this.Status = ((DatabaseAvailability)s.Availability).GetDescription();
			this.Availability = s.Availability;
			// Each size is derived from the same page count twice, once as bytes and once as
			// megabytes, so the two forms always agree.
			this.DatabaseSizeBytes = MathHelper.PageCountToBytes(s.TotalPageCount);
			this.DataSizeBytes = MathHelper.PageCountToBytes(s.TotalDataPageCount);
			this.LogSizeBytes = MathHelper.PageCountToBytes(s.TotalLogPageCount);
			this.DatabaseSizeMB = MathHelper.PageCountToMB(s.TotalPageCount);
			this.DataSizeMB = MathHelper.PageCountToMB(s.TotalDataPageCount);
			this.LogSizeMB = MathHelper.PageCountToMB(s.TotalLogPageCount);
			this.TransactionsPerSec = s.TransactionsPerSec;
		}

		[DataMember(Order = 1)] 
        public string Name { get; set; }

        [DataMember]
        public string InstanceName { get; set; }

        [DataMember]
        public int ID { get; set; }

        /// <summary>
        /// Serialized under the name InstanceID, so clients see the unified ID under that key.
        /// </summary>
        [DataMember(Name = "InstanceID")]
        public int UnifiedInstanceID { get; set; }

        [DataMember]
        public int Availability { get; set; }

        [DataMember] 
        public bool Enabled { get; set; }

        [DataMember] 
        public string Status { get; set; }

        [DataMember] 
        public long DatabaseSizeBytes { get; set; }

        [DataMember] 
        public long DataSizeBytes { get; set; }

        [DataMember] 
        public long LogSizeBytes { get; set; }

        [DataMember] 
        public double DatabaseSizeMB { get; set; }

        [DataMember] 
        public double DataSizeMB { get; set; }

        [DataMember] 
        public double LogSizeMB { get; set; }

        [DataMember]
        public long TransactionsPerSec { get; set; }
    }


    // ----------
    // Collection
    // ----------
    [CollectionDataContract]
    public class WebDatabaseSummaryCollection : List<WebDatabaseSummary>
    {
        public WebDatabaseSummaryCollection()
        { }

        internal WebDatabaseSummaryCollection(IEnumerable<DatabaseSummary> c)
        {
			// Null or empty input yields an empty collection instead of throwing.
			if (c.IsNullOrEmpty())
				return;

			foreach (DatabaseSummary d in c)
				this.Add(new WebDatabaseSummary(d));
        }
    }

    //
    // SelectFilteredInstanceDatabasesResult
    //
    [DataContract]
    public class SelectFilteredInstanceDatabasesResult
    {
        // ------------
        // Data Members
        // ------------
        [DataMember]
        public WebDatabaseSummaryCollection Databases { get; set; }

        [DataMember]
        public int TotalNumberOfEntries { get; set; }


        // ------
        // Public
        // ------

        // *** Constructors ***

        public SelectFilteredInstanceDatabasesResult()
        { }
    }
}

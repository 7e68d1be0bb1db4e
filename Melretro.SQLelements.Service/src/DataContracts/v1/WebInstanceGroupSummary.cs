/*
 * Declares a serializable summary row for the instances that share one grouping value, and a list
 * type for returning such rows. Each row holds instance and database counts, data and log sizes in
 * whole megabytes, and an activity figure.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace Melretro.SQLelements.Service.DataContracts.v1
{
	// Base Web Group Summary Object
	[DataContract]
	public class WebInstanceGroupSummary
	{
		public WebInstanceGroupSummary()
		{ }

		[DataMember]
		public string GroupingValue { get; set; }

		[DataMember]
		public long InstanceCount { get; set; }

		[DataMember]
		public long DatabaseCount { get; set; }

		[DataMember]
		public long DatabaseDataSizeMB { get; set; }

		[DataMember]
		public long DatabaseLogSizeMB { get; set; }

		[DataMember]
		public long Activity { get; set; }
	}

	// Collection
	[CollectionDataContract]
	public class WebInstanceGroupSummaryCollection : List<WebInstanceGroupSummary>
	{
		public WebInstanceGroupSummaryCollection()
		{ }
	}
}

/*
 * Carries the filter, grouping and sort options a client sends when selecting instances, and
 * translates the free-text SortBy into a SortResultsBy value.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Melretro.SQLelements.Core.Enums;
using Melretro.SQLelements.Common.Extensions;


namespace Melretro.SQLelements.Service.DataContracts.v1
{
	// SelectFilteredInstancesRequest filters class
	[DataContract]
	public class WebInstanceFilters
	{
		public WebInstanceFilters()
		{ }

		[DataMember]
		public int MaxCount { get; set; }

		[DataMember]
		public string GroupBy { get; set; }

		[DataMember]
		public string SortBy { get; set; }

		[DataMember]
		public List<String> FilterInstanceNames { get; set; }

		[DataMember]
		public List<String> FilterLocations { get; set; }

		[DataMember]
		public List<String> FilterOwners { get; set; }

		[DataMember]
		public List<String> FilterVersions { get; set; }

		[DataMember]
		public List<String> FilterTags { get; set; }

		public SortResultsBy GetSortResultsBy()
		{
			// A null or empty SortBy, like any unmatched text, selects ordering by instance name.
			if (String.IsNullOrEmpty(SortBy))
				return SortResultsBy.InstanceName;

			// Matching ignores case, so "Data Size" and "data size" both map to DataSize. No text
			// maps to InstanceCount.
			switch(SortBy.ToLower())
			{
				case "database count":
					return SortResultsBy.DatabaseCount;

				case "data size":
					return SortResultsBy.DataSize;

				case "log size":
					return SortResultsBy.LogSize;

				case "activity":
					return SortResultsBy.Activity;

				default:
					return SortResultsBy.InstanceName;
			}
		}
	}
}

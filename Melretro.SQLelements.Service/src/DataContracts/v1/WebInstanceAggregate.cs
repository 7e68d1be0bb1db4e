/*
 * Defines a serializable record of totals for one named set of instances, together with a list
 * type that can order those records. Sort maps a SortResultsBy value to a comparison. Each numeric
 * key sorts in descending order by comparing the second operand to the first. Any other value
 * falls back to ascending order by Name.
 */
using System;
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
    // WebInstanceAggregate
    //
	[DataContract]
	 public class WebInstanceAggregate
	 {
		 [DataMember(Order = 1)]
		 public string Name { get; set; }

		 [DataMember]
		 public long InstanceCount { get; set; }

		 [DataMember]
		 public long DatabaseCount { get; set; }

         [DataMember]
         public long DisabledDatabaseCount { get; set; }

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
		 public long TotalTransactions { get; set; }

		 [DataMember]
		 public long TotalTransactionsPerSec { get; set; }
	 }


    // ----------
    // Collection
    // ----------
    [CollectionDataContract]
	 public class WebInstanceAggregateCollection : List<WebInstanceAggregate>
	{
		public WebInstanceAggregateCollection()
		{ }

		public WebInstanceAggregateCollection(IEnumerable<WebInstanceAggregate> ie)
			: base(ie)
		{ }

		/// <summary>
		/// For example, DatabaseCount values 3, 9, 5 come out as 9, 5, 3. List.Sort is not stable,
		/// so records with equal keys may appear in any order.
		/// </summary>
		public void Sort(SortResultsBy sortby)
		{
			switch (sortby)
			{
				case SortResultsBy.DatabaseCount:
					{
						// Comparing i2 to i1 reverses the natural order and puts the largest value
						// first.
						this.Sort((i1, i2) => i2.DatabaseCount.CompareTo(i1.DatabaseCount));
						break;
					}

				case SortResultsBy.DataSize:
					{
						this.Sort((i1, i2) => i2.TotalDataSizeBytes.CompareTo(i1.TotalDataSizeBytes));
						break;
					}

				case SortResultsBy.LogSize:
					{
						this.Sort((i1, i2) => i2.TotalLogSizeBytes.CompareTo(i1.TotalLogSizeBytes));
						break;
					}

				case SortResultsBy.Activity:
					{
						// Activity orders by transactions per second, not by TotalTransactions.
						this.Sort((i1, i2) => i2.TotalTransactionsPerSec.CompareTo(i1.TotalTransactionsPerSec));
						break;
					}

				case SortResultsBy.InstanceCount:
					{
						this.Sort((i1, i2) => i2.InstanceCount.CompareTo(i1.InstanceCount));
						break;
					}
				default:
					{
						// Names sort ascending with the culture-sensitive string comparison. A
						// null Name on the left operand raises a NullReferenceException.
						this.Sort((i1, i2) => i1.Name.CompareTo(i2.Name));
						break;
					}
			}
		}
	}
}

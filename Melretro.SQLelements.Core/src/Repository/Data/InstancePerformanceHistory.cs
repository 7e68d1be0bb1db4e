/*
 * Represents one performance sample of an instance, filled from the current row of a
 * SqlDataReader, with a shallow Clone. Equality and hashing both use ID only, so two samples with
 * the same ID but different counters are equal and share a hash code, which keeps HashSet and
 * Dictionary lookups consistent.
 */
using System;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Extensions;

namespace Melretro.SQLelements.Core.Repository.Data
{
	[Serializable]
	internal class InstancePerformanceHistory : ICloneable
	{
		public int ID { get; set; }
		public int InstanceID { get; set; }
		public int PercentProcessorTime { get; set; }
		public int PercentMemory { get; set; }
		public Int16 UserConnections { get; set; }
		public Int64 LoginsPerSec { get; set; }
		public Int64 LogoutsPerSec { get; set; }
		public Int64 Transactions { get; set; }
		public DateTime PerformanceDate { get; set; }

		public InstancePerformanceHistory()
			: base() { }

		// this constructor is used to populate the collection returned by Select procedures
		public InstancePerformanceHistory(SqlDataReader r)
		{
			ID = r.ReadColumn<int>("instance_performance_history_id");
			InstanceID = r.ReadColumn<int>("instance_id");
			PercentProcessorTime = r.ReadColumn<int>("percent_processor_time");
			PercentMemory = r.ReadColumn<int>("percent_memory");
			UserConnections = r.ReadColumn<Int16>("user_connections");
			LoginsPerSec = r.ReadColumn<Int64>("logins_per_sec");
			LogoutsPerSec = r.ReadColumn<Int64>("logouts_per_sec");
			Transactions = r.ReadColumn<Int64>("transactions");
			PerformanceDate = r.ReadColumn<DateTime>("performance_date");
		}

		/// <summary>
		/// MemberwiseClone gives a shallow copy; every field is an int, Int16, Int64 or DateTime
		/// value, so the copy shares no mutable object with the source.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone() as InstancePerformanceHistory;
		}

		public override int GetHashCode()
		{
			return ID.GetHashCode();
		}

		/// <summary>
		/// For null or any other type the call falls to object reference equality, which cannot
		/// match this instance, so the result is false.
		/// </summary>
		public override bool Equals(object obj)
		{
			var x = obj as InstancePerformanceHistory;
			if (null == x) return base.Equals(obj);
			return ID == x.ID;
		}
	}
}

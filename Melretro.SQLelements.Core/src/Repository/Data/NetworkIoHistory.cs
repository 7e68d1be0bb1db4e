/*
 * Holds one timed sample of a network adapter's I/O rates, read from the current row of a
 * SqlDataReader and tied to its adapter by NetworkAdapterID. Rates arrive as Int64 and are cast to
 * UInt64 like NetworkAdapter's fields. Equality and hashing both use ID alone.
 */
using System;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Extensions;

namespace Melretro.SQLelements.Core.Repository.Data
{
	[Serializable]
	internal class NetworkIoHistory : ICloneable
	{
		public int ID { get; set; }
		public int NetworkAdapterID { get; set; }
		public UInt64 BytesSentPerSec { get; set; }
		public UInt64 BytesReceivedPerSec { get; set; }
		public UInt64 PacketsSentPerSec { get; set; }
		public UInt64 PacketsReceivedPerSec { get; set; }
		public DateTime IoDate { get; set; }

		public NetworkIoHistory()
			: base() { }

		// this constructor is used to populate the collection returned by Select procedures
		public NetworkIoHistory(SqlDataReader r)
		{
			ID = r.ReadColumn<int>("network_io_history_id");
			NetworkAdapterID = r.ReadColumn<int>("network_adapter_id");
			// Unchecked by default, so 2048 stays 2048 and a negative value wraps to a large
			// unsigned number.
			BytesSentPerSec = (UInt64)r.ReadColumn<Int64>("bytes_sent_per_sec");
			BytesReceivedPerSec = (UInt64)r.ReadColumn<Int64>("bytes_rec_per_sec");
			PacketsSentPerSec = (UInt64)r.ReadColumn<Int64>("packets_sent_per_sec");
			PacketsReceivedPerSec = (UInt64)r.ReadColumn<Int64>("packets_rec_per_sec");
			IoDate = r.ReadColumn<DateTime>("io_date");
		}

		/// <summary>
		/// All fields are int, UInt64 or DateTime values, so the shallow copy is independent of the
		/// source.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone() as NetworkIoHistory;
		}

		public override int GetHashCode()
		{
			return ID.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			var x = obj as NetworkIoHistory;
			if (null == x) return base.Equals(obj);
			return ID == x.ID;
		}
	}
}

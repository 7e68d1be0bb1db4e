/*
 * Describes one network adapter of a server with its latest I/O rates, read from the current row
 * of a SqlDataReader. Rates arrive as signed Int64 and are cast to UInt64. Removed feeds
 * IsRemoved, and Clone gives a shallow copy; equality and hashing use ID alone.
 */
using System;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Extensions;

namespace Melretro.SQLelements.Core.Repository.Data
{
	[Serializable]
	internal class NetworkAdapter : ICloneable
	{
		public int ID { get; set; }
		public int ServerID { get; set; }
		public string Name { get; set; }
		public string IpAddresses { get; set; }
		public DateTime IoDate { get; set; }
		public UInt64 BytesSentPerSec { get; set; }
		public UInt64 BytesReceivedPerSec { get; set; }
		public UInt64 PacketsSentPerSec { get; set; }
		public UInt64 PacketsReceivedPerSec { get; set; }
		public DateTime LastUpdate { get; set; }
		public DateTime Found { get; set; }
		public DateTime Removed { get; set; }

		/// <summary>
		/// True when the Removed date passes the IsValid extension check; no separate flag column
		/// is read.
		/// </summary>
		public bool IsRemoved { get { return Removed.IsValid(); } }

		public NetworkAdapter() 
		{ }

		// this constructor is used to populate the collection returned by Select procedures
		public NetworkAdapter(SqlDataReader r)
		: base()
		{
			ID = r.ReadColumn<int>("network_adapter_id");
			ServerID = r.ReadColumn<int>("server_id");
			Name = r.ReadColumn<string>("name");
			IpAddresses = r.ReadColumn<string>("ip_addresses");
			IoDate = r.ReadColumn<DateTime>("io_date");
			// The cast is unchecked in the default context and keeps the bits: 1500 stays 1500,
			// while -1 would become 18446744073709551615.
			BytesSentPerSec = (UInt64)r.ReadColumn<Int64>("bytes_sent_per_sec");
			BytesReceivedPerSec = (UInt64)r.ReadColumn<Int64>("bytes_rec_per_sec");
			PacketsSentPerSec = (UInt64)r.ReadColumn<Int64>("packets_sent_per_sec");
			PacketsReceivedPerSec = (UInt64)r.ReadColumn<Int64>("packets_rec_per_sec");
			Found = r.ReadColumn<DateTime>("found");
            Removed = r.ReadColumn<DateTime>("removed");
            LastUpdate = r.ReadColumn<DateTime>("last_update");
        }

		/// <summary>
		/// Shallow copy: Name and IpAddresses are the same string instances as in the source;
		/// strings cannot be changed in place.
		/// </summary>
		public object Clone()
        {
            return MemberwiseClone() as NetworkAdapter;
		}

		public override int GetHashCode()
		{
			return ID.GetHashCode();
		}

		/// <summary>
		/// Only ID is compared, matching GetHashCode, so two adapters with the same ID but
		/// different names or rates are equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			var x = obj as NetworkAdapter;
			if (null == x) return base.Equals(obj);
			return ID == x.ID;
		}
	}
}

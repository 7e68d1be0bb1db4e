using System.Collections.Generic;
using System.Data.SqlClient;

namespace Melretro.SQLelements.Core.Repository.Data
{
    /// <summary>
    /// I/O samples in procedure result order.
    /// </summary>
    internal class NetworkIoHistoryCollection : List<NetworkIoHistory>
	{
		public NetworkIoHistoryCollection()
			: base()
		{
		}

		// this constructor is used to populate the collection returned by Select procedures
		public NetworkIoHistoryCollection(SqlDataReader r)
			: this()
		{
			// Reads until the result set is exhausted; no rows gives an empty list.
			while (r.Read())
			{
				Add(new NetworkIoHistory(r));
			}
		}
	}
}

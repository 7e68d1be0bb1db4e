using System.Collections.Generic;
using System.Data.SqlClient;

namespace Melretro.SQLelements.Core.Repository.Data
{
    /// <summary>
    /// Adapters in procedure result order.
    /// </summary>
    internal class NetworkAdapterCollection : List<NetworkAdapter>
	{
		public NetworkAdapterCollection()
			: base()
		{
		}

		// this constructor is used to populate the collection returned by Select procedures
		public NetworkAdapterCollection(SqlDataReader r)
			: this()
		{
			// Reads to the end of the result set; no rows gives an empty list.
			while (r.Read())
			{
				Add(new NetworkAdapter(r));
			}
		}
	}
}

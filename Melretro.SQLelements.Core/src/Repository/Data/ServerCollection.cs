/*
 * Builds a list of Server objects from a SqlDataReader, reading every remaining row into one
 * Server each. An empty result gives an empty list.
 */
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Melretro.SQLelements.Core.Repository.Data
{
    class ServerCollection : List<Server>
    {
        public ServerCollection()
        {
        }

        public ServerCollection(SqlDataReader r)
            : this()
        {
            while (r.Read())
            {
                Add(new Server(r));
            }
        }
    }
}

using System.Collections.Generic;
using System.Data.SqlClient;

namespace Melretro.SQLelements.Core.Repository.Data
{
    /// <summary>
    /// Availability samples in procedure result order.
    /// </summary>
    internal class DatabaseAvailabilityHistoryCollection : List<DatabaseAvailabilityHistory>
    {
        public DatabaseAvailabilityHistoryCollection()
            : base()
        {
        }

        // this constructor is used to populate the collection returned by Select procedures
        public DatabaseAvailabilityHistoryCollection(SqlDataReader r)
            : this()
        {
            // Consumes every remaining row; no rows gives an empty collection.
            while (r.Read())
            {
                Add(new DatabaseAvailabilityHistory(r));
            }
        }
    }
}

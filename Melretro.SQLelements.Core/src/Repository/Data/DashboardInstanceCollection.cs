using System.Collections.Generic;
using System.Data.SqlClient;

namespace Melretro.SQLelements.Core.Repository.Data
{
    /// <summary>
    /// Dashboard rows in the order the procedure returns them.
    /// </summary>
    internal class DashboardInstanceCollection : List<DashboardInstance>
    {
        public DashboardInstanceCollection()
            : base()
        {
        }

        // this constructor is used to populate the collection returned by Select procedures
        public DashboardInstanceCollection(SqlDataReader r)
            : this()
        {
            // Reads until the result set is exhausted; no rows gives an empty collection.
            while (r.Read())
            {
                Add(new DashboardInstance(r));
            }
        }
    }
}

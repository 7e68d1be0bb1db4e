using System.Collections.Generic;
using System.Data.SqlClient;

namespace Melretro.SQLelements.Core.Repository.Data
{
    /// <summary>
    /// Performance samples in the order the procedure returns them.
    /// </summary>
    internal class InstancePerformanceHistoryCollection : List<InstancePerformanceHistory>
    {
        public InstancePerformanceHistoryCollection()
            : base()
        {
        }

        // this constructor is used to populate the collection returned by Select procedures
        public InstancePerformanceHistoryCollection(SqlDataReader r)
            : this()
        {
            // Reads to the end of the current result set; no rows gives an empty list.
            while (r.Read())
            {
                Add(new InstancePerformanceHistory(r));
            }
        }
    }
}

using System.Data;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core.Repository.Data;

namespace Melretro.SQLelements.Core.Repository
{
    // What the service's REST operations read and change beyond the other parts.
    internal static partial class RepositoryManager
    {
        /// <summary>
        /// The summary of each instance in the comma-separated id list (e.g. "3,7,12"): its
        /// databases, sizes, alerts, availability and activity.
        /// </summary>
        public static InstanceSummaryCollection p_GetInstanceSummaries(string instance_ids)
        {
            using (ISqlConnection connection = OpenConnection())
            using (SqlDataReader r = connection.ExecuteStoredProcedureQueryR("p_GetInstanceSummaries",
                SqlServerHelper.NewParameter("@instance_ids", SqlDbType.NVarChar, -1, instance_ids)))
            {
                return new InstanceSummaryCollection(r);
            }
        }

        /// <summary>The counts and sizes of the whole monitored environment, or null.</summary>
        public static EnvironmentOverview p_GetEnvironmentOverview()
        {
            using (ISqlConnection connection = OpenConnection())
            using (SqlDataReader r = connection.ExecuteStoredProcedureQueryR("p_GetEnvironmentOverview"))
            {
                return r.Read() ? new EnvironmentOverview(r) : null;
            }
        }
    }
}

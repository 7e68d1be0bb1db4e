/*
 * Finds SQL Server instances through ODBC server enumeration and hands their names to the base
 * discovery job, scheduled by default to run once a day. Unlike the browser-based job, it records
 * no version information, so it has no SubJobPerform step.
 */
#region

using System.Collections.Generic;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Win32;
using Melretro.SQLelements.Core.Repository.DAL;
using Melretro.SQLelements.Core.Repository.Data;

#endregion

namespace Melretro.SQLelements.Core.Services.Jobs
{
    internal class DiscoverInstancesOdbcJob : DiscoverInstancesBaseJob
    {
        private static TracerX.Logger logX =
            TracerX.Logger.GetLogger("DiscoverInstancesOdbcJob");

        public DiscoverInstancesOdbcJob(Scheduler scheduler, Instance instance)
            : base(scheduler, JobType.DiscoverInstancesOdbc, instance) { }

        public override JobSchedule GetDefaultJobSchedule()
        {
            var js = new JobSchedule
            {
                JobType = JobType,
                SQLInstanceID = SQLInstanceID,
                Active = true,
                RunEvery = JobSchedule.RunEveryDay
            };
            return js;
        }

        protected override List<string> GetInstances()
        {
            var instances = new List<string>();

            var sqlServers = odbc32.GetSQLServers();
            // A null result from the ODBC enumeration is treated as no servers found, giving an
            // empty list.
            if (sqlServers != null)
            {
                instances.AddRange(sqlServers);
            }

            return instances;
        }
    }
}

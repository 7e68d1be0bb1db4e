/*
 * Discovers SQL Server instance names and records them through InstanceManager, polling repeatedly
 * because results keep arriving over time. SubJobPerform stamps the last run and inserts the first
 * normalized list. It then polls every 30 seconds, inserting only names not seen before, until a
 * poll finds nothing new or ten waits have passed. Subclasses override GetInstances to supply the
 * names.
 */
using System.Collections.Generic;
using System.Linq;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;
using TracerX;
using System;

namespace Melretro.SQLelements.Core.Services.Jobs
{
    internal class DiscoverInstancesBaseJob : BaseJob
    {
        public DiscoverInstancesBaseJob(Scheduler scheduler, JobType jt, Repository.Data.Instance instance) : base(scheduler, jt, instance)
        {
        }

        public override JobSchedule GetDefaultJobSchedule()
        {
            return new JobSchedule
                       {
                           JobType = JobType,
                           SQLInstanceID = SQLInstanceID,
                           Active = true,
                           RunEvery = 24*60*60  // Once a day
                       };
        }

        public override void SubJobPerform()
        {
            using (logX.InfoCall())
            {
                UpdateLastRun();

                try
                {
                    List<string> dbInstances = GetInstances().NormalizeSqlServerInstanceNames(false).ToList();
                    if (dbInstances.Count > 0)
                    {
                        InstanceManager.InsertDiscoveredInstances(dbInstances);
                    }

                    // We have to do this a few times because it takes a while to find all the instances.  

                    List<string> instances = dbInstances;
                    int i = 0;
                    do
                    {
                        // The pre-increment caps the loop at ten sleeps and polls, so the polling
                        // adds at most about five minutes.
                        if (++i > 10)
                            break;
                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(30));
                        instances = GetInstances().NormalizeSqlServerInstanceNames(false).ToList();
                        // Except compares against every name gathered so far, because dbInstances
                        // grows with each insert; an empty difference ends the loop.
                        instances = new List<string>(instances.Except(dbInstances));
                        if (instances.Count > 0)
                        {
                            dbInstances.AddRange(instances);
                            InstanceManager.InsertDiscoveredInstances(instances);
                        }
                    } while (instances.Count > 0);
                }
                catch (Exception ex)
                {
                    // Errors are logged and not rethrown, and names inserted before the failure
                    // remain recorded.
                    ExceptionLogger.Log(logX, "Failed to discover instances", ex);
                }
            }
        }

        protected virtual List<string> GetInstances()
        {
            // With this empty list, a run sleeps once for 30 seconds, finds nothing new and stops
            // without inserting.
            return new List<string>();
        }

        static Logger logX = Logger.GetLogger("DiscoverInstancesBaseJob");

    }
}

using System;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services.Jobs.Discovery;

namespace Melretro.SQLelements.Core.Services.Jobs
{
    /// <summary>
    /// Stores the domains that DomainDiscovery finds and the repository does not know yet, so
    /// that Active Directory discovery can search them. It runs without an instance.
    /// </summary>
    internal class DiscoverDomainsJob : BaseJob
    {
        private static TracerX.Logger logX = TracerX.Logger.GetLogger("DiscoverDomainsJob");

        public DiscoverDomainsJob(Scheduler scheduler)
            : base(scheduler, JobType.DiscoverDomains, null)
        {
        }

        /// <summary>
        /// Discovery runs once a day and is active from the start.
        /// </summary>
        public override JobSchedule GetDefaultJobSchedule()
        {
            return new JobSchedule
                {
                    JobType = JobType,
                    SQLInstanceID = SQLInstanceID,
                    Active = true,
                    RunEvery = JobSchedule.RunEveryDay
                };
        }

        public override void SubJobPerform()
        {
            using (logX.InfoCall("DiscoverDomainsJob.SubJobPerform"))
            {
                // Recorded before the search, so a run that throws still counts as having run.
                UpdateLastRun();
                try
                {
                    var newDomains = DomainDiscovery.Discover(RepositoryManager.p_GetDomains());
                    if (newDomains.Count == 0)
                    {
                        logX.Debug("No new domain discovered");
                        return;
                    }

                    // AddDomains checks the repository again and skips WORKGROUP.
                    DiscoverIoManager.Instance.AddDomains(newDomains);
                    logX.InfoFormat("Discovered {0} new domain(s)", newDomains.Count);
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(logX, "Failed to discover domains", ex);
                }
            }
        }
    }
}

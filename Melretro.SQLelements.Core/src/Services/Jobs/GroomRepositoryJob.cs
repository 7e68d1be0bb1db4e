/*
 * Runs the scheduled grooming of the repository database. GetDefaultJobSchedule supplies a
 * schedule that fires at a fixed time of day on all days of the week rather than on an interval.
 * When the job fires, SubJobPerform stamps the last-run time, blocks while the repository reports
 * that maintenance is running, and then calls the repository grooming procedure. Any exception
 * from the wait or the grooming call is logged and not rethrown.
 */
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core.Enums;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services.Collectors;
using System;
using System.Data.SqlClient;
using System.Dynamic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using DbInstance = Melretro.SQLelements.Core.Repository.Data.Instance;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.Flags;
using Melretro.SQLelements.Core.Alerts;


namespace Melretro.SQLelements.Core.Services.Jobs
{
    /// <summary>
    /// Manages regular grooming of the SQLElements repository database.
    /// </summary>
    internal class GroomRepositoryJob
        : BaseJob
    {
        /// <summary>
        /// A single static logger is shared by every instance of this job, and SubJobPerform wraps
        /// its work in an info-level call scope on it.
        /// </summary>
        private static TracerX.Logger logX = TracerX.Logger.GetLogger("GroomRepositoryJob");

        /// <summary>
        /// Constructs an object to regularly groom the SQLElements repository.
        /// </summary>
        public GroomRepositoryJob(
                Scheduler scheduler,
                DbInstance instance
                )
            : base(scheduler, JobType.GroomRepository, instance)
        {
        }

        /// <summary>
        /// Returns the default schedule of this job.
        /// </summary> 
        /// <returns></returns>
        public override JobSchedule GetDefaultJobSchedule()
        {
            // With RunEvery 0 and UseInterval false, RunAtTime is the trigger. The DateTime is
            // built as 02:00 with an unspecified kind, which ToUniversalTime treats as local time,
            // so the stored value is 02:00 local expressed in UTC. For example, on a host at UTC+1
            // it becomes 01:00 UTC.
            var js =
                new JobSchedule()
                {
                    JobType = this.JobType,
                    SQLInstanceID = this.SQLInstanceID,
                    Active = true,
                    RunEvery = 0,
                    UseInterval = false,
                    RunAtTime = new DateTime(1970, 1, 1, 2, 0, 0).ToUniversalTime(),
                    Days = DaysOfWeek.All,
                };

            return js;
        }

        /// <summary>
        /// Overrides the abstract function of parent class.
        /// </summary>
        public override void SubJobPerform()
        {
            using (logX.InfoCall())
            {
                // update the time this job was run
                UpdateLastRun();
                try
                {
                    // The outer check only decides whether to log the wait message; the loop below
                    // reads the status again on each pass.
                    if (RepositoryManager.RepositoryConnectionStatus ==
                         RepositoryConnectionStatus.MaintenanceRunning)
                    {
                        logX.Debug("Waiting for repository update to complete.");
                        while (RepositoryManager.RepositoryConnectionStatus ==
                                RepositoryConnectionStatus.MaintenanceRunning)
                        {
                            // The loop polls every 30 seconds and has no time limit, so grooming
                            // starts only after the status leaves MaintenanceRunning, and this
                            // thread is blocked until then.
                            System.Threading.Thread.Sleep(30000);
                        }
                    }
                    RepositoryManager.p_GroomRepository();
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(logX, "Error grooming repository", ex);
                }
            }
        }
    }
}

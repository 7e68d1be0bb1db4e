/*
 * Runs daily for one instance. It opens a connection, reads the server's version and edition with
 * SqlServerVersion.TryRead, and closes the connection again. Then, while holding the repository's
 * instances lock, it reloads the stored instance and writes the version and edition both to that
 * record and to the in-memory instance the job holds. Unlike the capacity job, this job does not
 * check whether the instance is enabled. Failures are logged and not rethrown.
 */
using System;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;
using TracerX;

namespace Melretro.SQLelements.Core.Services.Jobs
{
    /// <summary>
    /// Reads the version and edition of the instance and stores them, registered or not, so the
    /// scheduler knows which jobs the instance supports.
    /// </summary>
    class GatherInstanceVersionJob : BaseJob
    {
        static Logger logX = Logger.GetLogger("GatherInstanceVersionJob");

        public GatherInstanceVersionJob(Scheduler scheduler, Instance instance)
            : base(scheduler, JobType.GatherInstanceVersion, instance)
        {
        }

        public override JobSchedule GetDefaultJobSchedule()
        {
            // New schedules for this job start active and run once a day.
            return new JobSchedule { JobType = this.JobType, SQLInstanceID = this.SQLInstanceID, Active = true, RunEvery = JobSchedule.RunEveryDay };
        }

        public override void SubJobPerform()
        {
            using (logX.InfoCall(string.Format("GatherInstanceVersionJob.SubJobPerform({0})", this.SQLInstanceName)))
            {
                // The last run time is updated before the null check, so it moves even when there
                // is no instance.
                UpdateLastRun();
                try
                {
                    if (this._SQLInstance == null)
                    {
                        logX.Debug("no instance provided to collect data from");
                        return;
                    }

                    SqlServerVersion version;
                    using (ISqlConnection conn = this._SQLInstance.OpenConnection())
                    {
                        // When the version cannot be read, nothing is stored and the job's
                        // in-memory instance keeps its old values.
                        if (!SqlServerVersion.TryRead(conn, out version))
                        {
                            logX.InfoFormat("Failed to read the version of {0}", this.SQLInstanceName);
                            return;
                        }
                    }

                    // Holding this lock keeps the reload, change and update of the instance record
                    // from interleaving with other code that locks the same object.
                    lock (RepositoryManager.Locks.instances)
                    {
                        // The record is reloaded from the repository rather than taken from the
                        // job's own instance, so the update starts from what is currently stored.
                        Instance i = RepositoryManager.p_GetInstanceByID(this.SQLInstanceID);
                        if (i == null)
                        {
                            // If the instance no longer exists in the repository, neither the
                            // stored record nor the in-memory instance is changed.
                            return;
                        }
                        // The version is stored as the text of version.Version.
                        i.SqlVersion = this._SQLInstance.SqlVersion = version.Version.ToString();
                        i.SqlEdition = this._SQLInstance.SqlEdition = version.Edition;
                        RepositoryManager.p_UpdateInstance(i);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged with the instance name and then swallowed.
                    ExceptionLogger.Log(logX, string.Format("GatherInstanceVersionJob.SubJobPerform() Exception for instance {0}", this.SQLInstanceName), ex);
                }
            }
        }
    }
}

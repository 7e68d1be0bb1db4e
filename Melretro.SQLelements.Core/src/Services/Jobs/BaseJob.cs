/*
 * Base class for scheduled jobs that run against one SQL Server instance as a WorkItem.
 * IsTimeToRun reads the job's schedule for its job type and instance ID, storing a default
 * schedule when none matches. It then decides either by interval or by day of week plus a local
 * time-of-day window, and a positive answer records LastRunScheduled so the job is not started
 * again in the same window. Perform runs the derived class's SubJobPerform under MaxDuration and
 * logs any exception that reaches it. Derived jobs call UpdateLastRun to record completion and may
 * set the success and failure fields.
 */
using System;
using BlackHen.Threading;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core.Repository.Data;
using TracerX;

namespace Melretro.SQLelements.Core.Services.Jobs
{
    internal class BaseJob : WorkItem
    {
        public JobType JobType
        {
            get { return _jobType;  }
        }

        public int SQLInstanceID
        {
            // Returns 0 when no instance is attached, so such jobs look up their schedule under
            // instance ID 0.
            get { return _SQLInstance != null ? _SQLInstance.ID : 0; }
        }

        public string SQLInstanceName
        {
            get { return _SQLInstance != null ? _SQLInstance.Name : string.Empty; }
        }

        /// <summary>
        /// Starts as true and is never assigned in this class; derived jobs may clear it.
        /// </summary>
        protected bool _jobSucceeded = true;

        public bool JobSucceeded
        {
            get { return _jobSucceeded; }
        }

        protected Instance _SQLInstance;
        private readonly JobType _jobType;
        private readonly Scheduler _scheduler;

        protected Exception _failedWith;

        public Exception FailedWith
        {
            get { return _failedWith; }
        }

        /// <summary>
        /// Derived jobs can override this. The base value is CoreSettings.JobTimeout in seconds,
        /// and it bounds SubJobPerform in Perform.
        /// </summary>
        public virtual TimeSpan MaxDuration
        {
            get { return TimeSpan.FromSeconds(CoreSettings.JobTimeout); }
        }

        protected BaseJob(Scheduler scheduler, JobType jobType, Instance SQLInstance)
        {
            _jobType = jobType;
            _scheduler = scheduler;
            _SQLInstance = SQLInstance;
        }

        /// <summary>
        /// A handle to an action to use on job complete.
        /// </summary>
        public Action OnJobCompleteAction { get; set; }

        /// <summary>
        /// Does nothing when no action is set.
        /// </summary>
        public void ExceuteOnJobCompleteAction()
        {
            if (OnJobCompleteAction != null) OnJobCompleteAction();
        }

        /// <summary>
        /// Default schedules are inactive and run every 3600 seconds, so a job whose schedule was
        /// missing does not run until the stored schedule is activated.
        /// </summary>
        public virtual JobSchedule GetDefaultJobSchedule()
        {
            return new JobSchedule
            {
                JobType = this._jobType,
                SQLInstanceID = this.SQLInstanceID,
                Active = false,
                RunEvery = 60 * 60,
            };
        }

        #region Scheduler

        public bool IsTimeToRun(DateTime utcNow)
        {
            // A lookup result is used only when its job type and instance ID match this job.
            // Otherwise a default is stored and used, and with the base default, which is
            // inactive, this call then returns false.
            JobSchedule jobSchedule = JobScheduleManager.GetJobSchedule(this._jobType, this.SQLInstanceID);
            if (jobSchedule  == null || jobSchedule.JobType != this._jobType || jobSchedule.SQLInstanceID != this.SQLInstanceID)
            {
                logX.InfoFormat("Configuration entry for '{0}' in instance {1} was not found in the database.  Using default!", _jobType.GetDescription(), SQLInstanceID);
                jobSchedule = GetDefaultJobSchedule();
                JobScheduleManager.InsertJobSchedule(jobSchedule);
            }

            if (!jobSchedule.Active)
                return false;

            DateTime localTime = utcNow.ToLocalTime();
            bool result = false;

            // DateTime.MinValue in LastRunScheduled marks a schedule that has never been picked.
            bool firstTimeToRun = jobSchedule.LastRunScheduled == DateTime.MinValue;

            // Job supports multiple executions per day
            // Job uses an Interval UTC scheduling
            if (jobSchedule.UseInterval)
            {
                // initial run or needs to run per interval schedule
                if (firstTimeToRun || (jobSchedule.LastRunScheduled.AddSeconds(jobSchedule.RunEvery) <= utcNow))
                {
                    // For example, RunEvery 3600 and LastRunScheduled 10:00 UTC make the job due
                    // from 11:00 UTC onward.
                    result = true;
                }
            }
            // Job uses a Specific Time Local time scheduling
            else
            {
                // Is this a dow we should run?
                if (DowActive(localTime, jobSchedule))
                {
                    // Get the intended time to run now (local time)
                    DateTime runAt = jobSchedule.RunAtTime.ToLocalTime();
                    // Times are compared as minutes since local midnight, so seconds are ignored.
                    int intendedRunTimeMinutes = runAt.Hour*60 + runAt.Minute;
                    int now = localTime.Hour*60 + localTime.Minute;

                    // This is the time to run the job if the time is now or +2 the runAt time
                    // Override this logic if first time running
                    // We don't want to run at 1:02:59 PM if the plan is to run a 2:00:45 PM
                    // This should account for sub second anyway
                    if ((now >= intendedRunTimeMinutes) && ((now - intendedRunTimeMinutes) <= 2))
                    {
                        // For example, RunAtTime 14:00 gives 840, so checks from 14:00 through
                        // 14:02 (840 to 842) fall in the window and 14:03 does not. After the
                        // first hit sets LastRunScheduled, later checks in the same window see at
                        // most 2 whole minutes since then and are refused.
                        int minutesFromLastRun = firstTimeToRun ? 0 : (int) utcNow.Subtract(jobSchedule.LastRunScheduled).TotalMinutes;
                        if (firstTimeToRun || minutesFromLastRun > 2)
                        {
                            result = true;
                        }
                    }
                }
            }
            if (result)
            {
                // Recording the pick time here is what stops repeated starts. It is
                // LastRunScheduled, which is separate from the LastRun written by UpdateLastRun.
                JobScheduleManager.UpdateJobScheduleLastRunScheduled(jobSchedule.JobType, jobSchedule.SQLInstanceID, utcNow);
            }
            return result;
        }

        /// <summary>
        /// Maps the day of week of now to the schedule's matching flag.
        /// </summary>
        public bool DowActive(DateTime now, JobSchedule conf)
        {
            switch (now.DayOfWeek)
            {
                case DayOfWeek.Sunday:
                    return conf.DowSunday;
                case DayOfWeek.Monday:
                    return conf.DowMonday;
                case DayOfWeek.Tuesday:
                    return conf.DowTuesday;
                case DayOfWeek.Wednesday:
                    return conf.DowWednesday;
                case DayOfWeek.Thursday:
                    return conf.DowThursday;
                case DayOfWeek.Friday:
                    return conf.DowFriday;
                case DayOfWeek.Saturday:
                    return conf.DowSaturday;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Unlike IsTimeToRun, a missing or mismatched schedule is not created here;
        /// DateTime.MinValue is returned instead.
        /// </summary>
        public DateTime LastTimeRun()
        {
            using (logX.DebugCall(string.Format("BaseJob.LastTimeRun({0})", this)))
            {
                JobSchedule jobSchedule = JobScheduleManager.GetJobSchedule(this._jobType, this.SQLInstanceID);
                if (jobSchedule == null || jobSchedule.JobType != this._jobType || jobSchedule.SQLInstanceID != this.SQLInstanceID)
                {
                    logX.ErrorFormat("Configuration entry for '{0}' in SQL instance {1} was not found in the database and can't run!", _jobType.GetDescription(), SQLInstanceID);
                    return DateTime.MinValue;
                }
                return jobSchedule.LastRun;
            }
        }

        #endregion

        /// <summary>
        /// SubJobPerform runs through Scheduler.RunWithTimeout with MaxDuration. Exceptions
        /// reaching this method are logged and not rethrown, and JobSucceeded is not changed here.
        /// </summary>
        public override void Perform()
        {
            using (logX.DebugCall(string.Format("BaseJob.Perform({0})", this)))
            {
                try
                {
                    Scheduler.RunWithTimeout(_scheduler, _jobType.GetDescription() + ", Instance: " + SQLInstanceID, MaxDuration, SubJobPerform);
                }
                catch (Exception ex)
                {
                    logX.ErrorFormat("Exception caught in BaseJob: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// ssv is filled by SqlServerVersion.TryRead and returned to the caller. A false result
        /// means the Core feature is not supported for that version.
        /// </summary>
        public bool IsSupportedVersion(ISqlConnection conn, out SqlServerVersion ssv)
        {
            SqlServerVersion.TryRead(conn, out ssv);
            logX.VerboseFormat("Connected to {0} ({1} - {2})", SQLInstanceName, conn.GetServerVersion(), ssv);
            if (SqlServerVersion.IsFeatureSupported(ProductFeature.Core, ssv) == false)
            {
                logX.VerboseFormat("SQL Server {0} running version ({1} - {2}) is not supported", SQLInstanceName, conn.GetServerVersion(), ssv);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Derived jobs must override this, because the base version throws NotSupportedException.
        /// </summary>
        public virtual void SubJobPerform()
        {
            throw new NotSupportedException();
        }

        protected void UpdateLastRun()
        {
            using (logX.DebugCall(string.Format("BaseJob.UpdateLastRun({0})", this)))
            {
                // Stamps the completion time in UTC for this job type and instance, and
                // LastTimeRun reads it back.
                JobScheduleManager.UpdateJobScheduleLastRun(_jobType, this.SQLInstanceID, DateTime.UtcNow);
            }
        }

        public override string ToString()
        {
            // Also used as the label of the debug calls in this class.
            return string.Format("{0} - {1}:{2}", JobType.GetDescription(), SQLInstanceName, SQLInstanceID);
        }

        private static readonly Logger logX = Logger.GetLogger("Melretro.SQLelements.Core.Services.Jobs.BaseJob");
    } // class BaseJob
}

/*
 * Runs the service's periodic data collection as a single process-wide instance. Start first waits
 * for the repository connection and runs the licence check. It then builds a WorkQueue backed by a
 * WorkThreadPool and starts a ServiceTimer whose callback turns the repository's instance list
 * into jobs. After that it blocks in Heartbeat until Stop sets _stopped. Every job reaches the
 * queue through AddJobToPool, which uses _ourJobs to refuse a second live job of the same type for
 * the same instance; the queue's completion events remove jobs from _ourJobs, dispose them, and
 * requeue collection when an instance comes online.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Runtime.CompilerServices;
using Melretro.SQLelements.Core.Services.Jobs;
using Melretro.SQLelements.Core.Services.Jobs.Discovery;
using BlackHen.Threading;
using System.ComponentModel;
using Melretro.SQLelements.Core.Repository;
using TracerX;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Licensing;
using LicenseManager = Melretro.SQLelements.Core.Licensing.LicenseManager;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Core.CommonLayer;

namespace Melretro.SQLelements.Core.Services
{
    /// <summary>
    /// The constructor is private, so the only way to get an instance is the Instance property, and
    /// all callers share its flags, lists and job queue.
    /// </summary>
    internal sealed class Scheduler : IDisposable
    {
        #region Constants and declarations

        private static Logger logX = Logger.GetLogger("EvbeRen.Scheduler");

        /// <summary>
        /// Default timer period of 30 seconds. Start reads it once when it builds the ServiceTimer,
        /// so a new value set after Start has no effect on the running timer in this class.
        /// </summary>
        private int _waitInterval = 30 * 1000; // 30 seconds

        /// <summary>
        /// The default of 50 is always replaced in the constructor by CoreSettings.MaxJobThreads;
        /// it becomes the worker pool's maximum thread count.
        /// </summary>
        private int _maxThreads = 50;

        /// <summary>
        /// Also taken from CoreSettings.MaxJobThreads in the constructor; it becomes the
        /// WorkQueue's ConcurrentLimit and is logged in the stress warning.
        /// </summary>
        private int _maxConcurrentThreads = 50;

        /// <summary>
        /// Serializes the timer callback and QueueJobs so two scans can't interleave. QueueJobs
        /// takes it again while CheckForJobsToRun already holds it, which works because Monitor
        /// locks are reentrant.
        /// </summary>
        private object _lockQueue = new object();

        /// <summary>
        /// Set only by Stop. Heartbeat, CheckPreReqs, CheckRepositoryConnection, CheckForJobsToRun
        /// and RunWithTimeout all poll it from other threads to end their loops.
        /// </summary>
        private bool _stopped;

        /// <summary>
        /// Created and started by Start, stopped and disposed by Stop, and also released by
        /// Dispose.
        /// </summary>
        private ServiceTimer _timer;

        /// <summary>
        /// Lazily created under _lock by the Instance getter.
        /// </summary>
        private static Scheduler instance = null;
        private static object _lock = new object();

        /// <summary>
        /// Set only by StartOnThread; it stays null if Start is called directly.
        /// </summary>
        private System.Threading.Thread _thread;

        private bool _isDisposed = false;

        /// <summary>
        /// Null until Start runs CreateJobPool, and set back to null when JobPoolShutdown finishes
        /// cleanly. Callers that touch it check for null first.
        /// </summary>
        private WorkQueue _jobPool;

        /// <summary>
        /// While true, CheckForJobsToRun skips its scan, AddJobToPool drops every job, and both
        /// queue event handlers return before doing any bookkeeping.
        /// </summary>
        private bool _suspended;

        // Keep a trimmed down collection of jobs for Service reporting purposes
        private List<BaseJob> _ourJobs;

        /// <summary>
        /// Gets or sets the sleep interval time in milliseconds for the Scheduler's timer
        /// </summary>
        public int WaitInterval
        {
            get { return _waitInterval; }
            // Accepts 100 through 600000 milliseconds inclusive. For example, 50 throws, while
            // 600000 (ten minutes) is stored.
            set
            {
                if (value < 100 || value > 600000)
                {
                    throw new Exception("WaitInterval must be in the range [100ms, 10minutes]");
                }

                _waitInterval = value;
            }
        }

        /// <summary>
        /// Needs Start to have created _jobPool; before that the getter dereferences null. Ready
        /// tells whether that setup has happened.
        /// </summary>
        public int WorkQueueCount
        {
            get { return _jobPool.Count; }
        }

        /// <summary>
        /// Reads the count under the same lock that AddJobToPool and the completion handlers use,
        /// so it never sees a list in the middle of a change.
        /// </summary>
        public int OurJobsCount
        {
            get
            {
                int count = 0;
                lock (_ourJobs)
                {
                    count = _ourJobs.Count;
                }
                return count;
            }
        }

        /// <summary>
        /// True once Start (or SetupForTests for the list) has created _jobPool and _ourJobs. Stop
        /// sets _jobPool back to null after a clean shutdown, which makes this false again.
        /// </summary>
        public bool Ready
        {
            get
            {
                if (_jobPool != null && _ourJobs != null)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Written by Start, CheckPreReqs, CheckRepositoryConnection, Stop, Suspend/Resume and
        /// SetupForTests without any lock; the getter returns whatever was written last.
        /// </summary>
        private SchedulerStatus _currentStatus = SchedulerStatus.NotStarted;
        public SchedulerStatus Status
        {
            get { return _currentStatus; }
        }

        /// <summary>
        /// Start and a successful Stop clear it. Stop's catch block fills it with the exception
        /// message and stack trace.
        /// </summary>
        private string _lastErrorMessage;
        public string LastErrorMessage
        {
            set { _lastErrorMessage = value; }
            get { return _lastErrorMessage; }
        }

        /// <summary>
        /// Retrieves Description attribute for SchedulerStatus constant
        /// </summary>
        public string StatusMessage
        {
            get
            {
                // Returns the DescriptionAttribute text of the current enum value, for example
                // "Startup - Waiting for repository connection" for
                // WaitingForRepositoryConnection.
                return _currentStatus.GetDescription(); 
            }
        }
        /// <summary>
        /// Each value's Description attribute is the text that StatusMessage and the heartbeat log
        /// line report.
        /// </summary>
        public enum SchedulerStatus
        {
            [Description("Unknown")]
            Unknown,
            [Description("Not Started")]
            NotStarted,
            [Description("Checking Prerequisites")]
            CheckingPreReqs,
            [Description("Checking Database Connection")]
            CheckingDatabaseConnection,
            [Description("Started")]
            Started,
            [Description("Suspended")]
            Suspended,
            [Description("Shutting down")]
            Stopping,
            [Description("Stopped")]
            Stopped,
            [Description("Startup - Waiting for repository connection")]
            WaitingForRepositoryConnection
        }

        #endregion Constants and declarations

        #region Properties

        /// <summary>
        /// Creation and return both happen inside _lock, so concurrent first calls still produce
        /// one Scheduler.
        /// </summary>
        internal static Scheduler Instance
        {
            get
            {
                lock (_lock)
                {
                    if (instance == null)
                    {
                        instance = new Scheduler();
                    }
                    return Scheduler.instance;
                }
            }
        }

        /// <summary>
        /// The thread created by StartOnThread, which gives callers something to join or inspect.
        /// </summary>
        public Thread Thread
        {
            get { return _thread; }
        }
        #endregion Properties

        #region Constructor

        /// <summary>
        /// Only reads the thread limits from settings. The job pool, the job list and the timer are
        /// built later, in Start.
        /// </summary>
        private Scheduler()
        {
            _stopped = false;
            _maxConcurrentThreads = CoreSettings.MaxJobThreads;
            _maxThreads = CoreSettings.MaxJobThreads;
            _currentStatus = SchedulerStatus.NotStarted;
        }

        #endregion Constructor

        #region Thread Start/Stop/Suspend/Resume

        /// <summary>
        /// Start never returns until Stop sets _stopped, because it ends in the Heartbeat loop.
        /// Running it on this named thread keeps the caller free.
        /// </summary>
        public Thread StartOnThread()
        {
            ThreadStart ts = new ThreadStart(Start);
            _thread = new Thread(ts);
            _thread.Name = "SQLelements Scheduling Thread";
            _thread.Start();

            return _thread;
        }

        /// <summary>
        /// The steps must run in this order: prerequisites, then the job pool, then the job list,
        /// then the timer, and last the blocking Heartbeat. The timer callback and AddJobToPool
        /// depend on the pool and the list already existing.
        /// </summary>
        public void Start()
        {
            using (logX.InfoCall())
            {
                try
                {
                    // Check to make sure we're good to run
                    //  1. Check repository connection.
                    //  2. Check License Key

                    CheckPreReqs();
                    // Stop can end the wait in CheckPreReqs early. Returning here leaves no pool,
                    // list or timer behind, and _initialized stays false.
                    if (_stopped)
                    {
                        return;
                    }

                    // The pool must exist before the timer starts, because the first callback may
                    // queue jobs straight away.
                    CreateJobPool();

                    _ourJobs = new List<BaseJob>();

                    _stopped = false;
                    // Lets the public out-of-band and reporting methods go ahead; they all return
                    // early while this flag is false.
                    _initialized = true;
                    // The ServiceTimer calls CheckForJobsToRun every _waitInterval milliseconds on
                    // its own thread.
                    _timer = new ServiceTimer(new TimerCallback(this.CheckForJobsToRun), _waitInterval);
                    _timer.Start();

                    // A licence refused in CheckPreReqs has suspended collection; the status
                    // keeps saying so.
                    _currentStatus = _suspended ? SchedulerStatus.Suspended : SchedulerStatus.Started;
                    _lastErrorMessage = null;

                    // Blocks this thread until Stop. Everything after this call in Start runs only
                    // once the scheduler is stopping.
                    Heartbeat();

                }
                catch (Exception ex)
                {
                    // An exception anywhere in setup, including one thrown after Heartbeat
                    // returns, is logged and swallowed, so Start never throws to its thread.
                    ExceptionLogger.Log(logX, "Exception caught during scheduler setup:", ex);
                }
            }
        }

        /// <summary>
        /// Repeats CheckRepositoryConnection until it reports a connection or Stop sets _stopped.
        /// Only after that are the licence check and the licence log run.
        /// </summary>
        public void CheckPreReqs()
        {
            using (logX.DebugCall())
            {
                _currentStatus = SchedulerStatus.CheckingPreReqs;

                bool connected = false;

                // CheckRepositoryConnection gives up after about 30 minutes, but this loop calls
                // it again, so startup keeps waiting as long as the scheduler has not been
                // stopped. Exceptions are logged and the loop retries.
                while (!_stopped && !connected)
                {
                    try
                    {
                        connected = CheckRepositoryConnection();
                    }
                    catch (Exception ex)
                    {
                        ExceptionLogger.Log(logX, "CheckPreReqs()", ex);
                    }
                }

                if (_stopped)
                {
                    return;
                }

                // The licence check runs only after the repository is connected. The comment in
                // Start says a refused licence leaves collection suspended by the time Start sets
                // the status.
                LicenseManager.CheckLicense(true);
                LicenseManager.Log();

            }
        }
        
        // Anything that we want to happen on a regular basis, put in here.
        public void Heartbeat()
        {
            // Loops about once a second until _stopped. Each pass checks whether a day has passed
            // since the last licence check and, every sixtieth pass, logs status and starts a
            // ping.
            using (logX.DebugCall())
            {
                int count = 0;
                while (!_stopped)
                {
                    try
                    {
                        // Runs every pass, but LicenseManager rechecks only when a day has passed
                        // since its last check.
                        LicenseManager.CheckLicenseIfIntervalExpired(TimeSpan.FromDays(1));

                        // Check to see if it's time to send heartbeat pings to all configured instances
                        // and store the results in the repository
                        if (count++ % 60 == 0)
                        {
                            // The post-increment makes this fire on passes 0, 60, 120 and so on.
                            // With the one-second sleep, that is right away and then roughly every
                            // minute.
                            logX.VerboseFormat("Scheduler Heartbeat - Status: {0}  LastErrorMessage: {1}  RepositoryConnectionStatus: {2}", 
                                StatusMessage, 
                                LastErrorMessage, 
                                RepositoryManager.RepositoryConnectionStatus.GetDescription());

                            // The ping runs on its own background thread, so a slow ping doesn't
                            // delay the licence check or the sleep in this loop.
                            ThreadHelper.StartBackground("EvbeRen.Ping()",
                                delegate
                                {
                                    EvbeRen.Ping();
                                });
                        }

                        // This sleep sets the pace of the loop, and so the roughly one-minute
                        // spacing of the heartbeat log and the ping.
                        Thread.Sleep(1000);
                    }
                    catch (Exception ex)
                    {
                        // Catching inside the loop keeps the heartbeat running after a failure;
                        // only _stopped ends it.
                        ExceptionLogger.Log(logX, "Scheduler Heartbeat caught an error:", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Marks the scheduler stopping, stops the timer, then drains the job pool. If running jobs
        /// have not finished within about two minutes, the whole process is killed.
        /// </summary>
        public void Stop()
        {
            using (logX.InfoCall())
            {
                try
                {
                    // Setting _stopped first makes the startup wait loops, Heartbeat and new timer
                    // callbacks exit before the pool is drained.
                    _stopped = true;
                    _currentStatus = SchedulerStatus.Stopping;

                    if (_timer != null)
                    {
                        _timer.Stop();
                    }

                    // The argument is in minutes: JobPoolShutdown compares the elapsed time with
                    // TimeSpan(0, 0, 2, 0, 0), which is two minutes.
                    bool jobPoolFinished = JobPoolShutdown(2);
                    if (!jobPoolFinished)
                    {
                        // Jobs must be hung.  Force the shutdown of everything
                        logX.InfoFormat("Shutdown is taking too long.  Forcing system down now.");

                        // Reached when JobPoolShutdown returns false, either because the wait ran
                        // out or because waiting threw.
                        Process currentProcess = Process.GetCurrentProcess();
                        currentProcess.Kill();
                    }

                    logX.Debug("All Scheduler processing jobs have stopped.");

                    _currentStatus = SchedulerStatus.Stopped;
                    _lastErrorMessage = null;
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(logX, "Error caught while Stopping Schedule:", ex);
                    _lastErrorMessage = string.Format("Error caught while Stopping Schedule: {0}\n{1}", ex.Message, ex.StackTrace);
                }
                finally
                {
                    // Whatever happened above, the status ends as Stopped and the timer is
                    // disposed and cleared, so Dispose finds nothing left to release.
                    _currentStatus = SchedulerStatus.Stopped;

                    if (_timer != null)
                    {
                        _timer.Dispose();
                        _timer = null;
                    }
                }
            }
        }


        /// <summary>
        /// This stops new scans and new jobs, but jobs already in the pool keep running.
        /// </summary>
        public void SuspendAllCollection()
        {
            _suspended = true;
            _currentStatus = SchedulerStatus.Suspended;
        }

        /// <summary>
        /// Sets the status to Started no matter what it was before, for example even if Stop has
        /// already run.
        /// </summary>
        public void ResumeAllCollection()
        {
            _suspended = false;
            _currentStatus = SchedulerStatus.Started;
        }

        #endregion Thread Start/Stop/Suspend/Resume


        /// <summary>
        /// Runs one scan now, on the caller's thread. It takes the same _lockQueue as the timer
        /// callback, so it waits for a scan that is already in progress.
        /// </summary>
        public void RunScheduledTasks()
        {
            CheckForJobsToRun(null);
        }

        /// <summary>
        /// Writes both counts and every tracked job's state to the console. The _initialized check
        /// keeps it quiet before Start.
        /// </summary>
        public void LogJobs()
        {
            if (!_initialized) { return; }

            lock (_ourJobs)
            {
                Console.WriteLine("_ourJobs.Count = {0}", _ourJobs.Count);
                Console.WriteLine("_jobPool.Count = {0}", _jobPool.Count);
                foreach (BaseJob job in _ourJobs)
                {
                    Console.WriteLine("Job ({0}) State = {1}",
                        job.JobType.GetDescription(),
                        job.State);
                }
            }
        }

        /// <summary>
        /// Lists every job in _ourJobs, whatever its state, sorted by state in descending order.
        /// Sorting happens on a copy made under the lock, so the shared list keeps its order.
        /// </summary>
        public List<string> GetRunningJobs()
        {
            List<string> jobs = new List<string>();

            if (!_initialized) { return jobs;  }
            
            List<BaseJob> jobscopy;
            lock (_ourJobs)
            {
                // Copies the list under the lock, so the sort does not reorder the shared list
                // that AddJobToPool scans.
                jobscopy = new List<BaseJob>(_ourJobs);
                jobscopy.Sort(delegate(BaseJob j1, BaseJob j2)
                {
                    // Sort jobs by state in descending order
                    return j2.State.CompareTo(j1.State);
                });
                foreach (BaseJob job in jobscopy)
                {
                    jobs.Add(string.Format("{0} ({1}) State = {2} Created = {3}",
                        job.JobType.GetDescription(),
                        job.SQLInstanceName,
                        job.State,
                        job.CreatedTime));
                }
            }

            return jobs;
        }

        /// <summary>
        /// A job counts as running if a tracked job with the same JobType and SQLInstanceID is
        /// Queued, Scheduled or Running. This is the same test AddJobToPool uses to refuse
        /// duplicates.
        /// </summary>
        public bool IsJobRunning(BaseJob job)
        {
            if (!_initialized) { return false; }

            lock (_ourJobs)
            {
                foreach( BaseJob _job in _ourJobs)
                {
                    if (_job.JobType == job.JobType &&
                        _job.SQLInstanceID == job.SQLInstanceID)
                    {
                        if ( _job.State == WorkItemState.Queued)
                            return true;

                        if (_job.State == WorkItemState.Scheduled)
                            return true;

                        if (_job.State == WorkItemState.Running)
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Set by Start or SetupForTests and never cleared. It guards the public out-of-band and
        /// reporting methods.
        /// </summary>
        bool _initialized = false;
        /// <summary>
        /// Prepares only the job list and the flags. No pool or timer is created, so out-of-band
        /// runs find _jobPool null and queue nothing. Only the status reads Suspended; the
        /// _suspended flag is unchanged.
        /// </summary>
        public void SetupForTests()
        {
            _currentStatus = SchedulerStatus.Suspended;
            _lastErrorMessage = null;
            _ourJobs = new List<BaseJob>();

            _initialized = true;
        }

        /// <summary>
        /// Timer callback. It sorts the repository's instances into registered and unregistered
        /// groups, queues the full job set for registered ones, a version job for unregistered ones
        /// that lack version data, and then the instance-independent jobs.
        /// </summary>
        private void CheckForJobsToRun(object state)
        {
            using (logX.VerboseCall())
            {
                lock (_lockQueue)
                {
                    try
                    {
                        // Checked inside _lockQueue, so a scan that starts after Stop or Suspend
                        // does nothing.
                        if (_stopped || _suspended)
                        {
                            return;
                        }

                        // Happens if the callback fires after a clean Stop has cleared the pool,
                        // or if Start failed before CreateJobPool.
                        if (_jobPool == null)
                        {
                            logX.ErrorFormat("_jobPool is null, which usually means that the scheduler was not started properly.\nSkipping the check to run any jobs.");
                            return;
                        }

                        // Only a warning: the scan still goes on and queues jobs even when the
                        // pool is at its concurrent limit.
                        if (_jobPool.Count >= _jobPool.ConcurrentLimit)
                        {
                            logX.InfoFormat(
                                "Job Pool Stress warning:\n\tMax Threads = {0}\n\tPool Count = {1}\n\tPool Limit = {2}\n",
                                _maxConcurrentThreads,
                                _jobPool.Count,
                                _jobPool.ConcurrentLimit);
                        }

                        // Get the list of SQL Instances Registered with the repository
                        InstanceCollection sqls = RepositoryManager.p_GetAllInstances();
                        
                        // Both lists take only instances that are enabled and not deleted.
                        // Registered instances go to discoveredAndEnabled; the rest go to
                        // discoveredInstances.
                        var discoveredInstances = new List<Instance>();
                        var discoveredAndEnabled = new List<Instance>();

                        if (!sqls.IsNullOrEmpty())
                        {
                            foreach (Instance i in sqls)
                            {
                                // For example, a deleted instance, or a registered but disabled
                                // one, gets no jobs at all from this scan.
                                if (!i.Deleted && i.Enabled)
                                {
                                    if (i.IsRegistered)
                                    {
                                        discoveredAndEnabled.Add(i);
                                    }
                                    else
                                    {
                                        discoveredInstances.Add(i);
                                    }
                                }
                            }
                        }

                        // Registered instances get the full job set through QueueJobs, which
                        // respects each job's own schedule.
                        if (!discoveredAndEnabled.IsNullOrEmpty())
                        {
                            QueueJobs(discoveredAndEnabled);
                        }

                        // Gather versions for any discovered instances which don't have versions defined.
                        if (!discoveredInstances.IsNullOrEmpty())
                        {
                            foreach (Instance instance in discoveredInstances)
                            {
                                // Determine if the instance is unknown.  We only need to collect this one 
                                // metric for discovered instances.
                                if (string.IsNullOrEmpty(instance.SqlVersion) ||
                                    string.IsNullOrEmpty(instance.SqlEdition))
                                {
                                    // An unregistered instance with an empty SqlVersion or
                                    // SqlEdition gets only this job, and only when the job's
                                    // IsTimeToRun says it is due.
                                    BaseJob job = CreateJob(JobType.GatherInstanceVersion, instance);
                                    if (job.IsTimeToRun(DateTime.UtcNow))
                                    {
                                        AddJobToPool(job);
                                    }
                                }
                            }
                        }

                        // Queue jobs which apply to all instances like discovery of instances
                        // and groom repository.
                        QueueJobs(null);
                    }
                    catch (Exception ex)
                    {
                        // Any failure, such as the repository query throwing, ends this scan only.
                        // The timer calls again after the next interval.
                        ExceptionLogger.Log(logX, "Error checking for jobs to run.  Double-check that the SQL Server is up:", ex);
                    }
                }
            }
        }
 
        /// <summary>
        /// Builds the job list and hands each due job to AddJobToPool. A null collection means the
        /// instance-independent jobs. When ignoreTime is true, IsTimeToRun is skipped, which the
        /// out-of-band and availability paths use to run jobs right away.
        /// </summary>
        private void QueueJobs(IEnumerable<Instance> instances, bool ignoreTime = false)
        {
            // Takes the same lock as CheckForJobsToRun, so an out-of-band request and a timer scan
            // never build and queue jobs at the same time.
            lock (_lockQueue)
            {
                List<BaseJob> jobs = new List<BaseJob>();

                if (instances == null)
                {
                    // CreateJobs(null) yields the four discovery jobs and the repository groom
                    // job.
                    jobs.AddRange(CreateJobs(null)); 
                }
                else
                {
                    foreach (Instance instance in instances)
                    {
                        // Instances that are not both registered and enabled are skipped. A
                        // registered instance with a recorded version for which SqlServerVersion
                        // reports no AvailabilityGroups support gets only a version job. An empty
                        // SqlVersion falls through to the full job set.
                        if (instance.IsRegistered && instance.Enabled)
                        {
                            if (!string.IsNullOrEmpty(instance.SqlVersion) &&
                                !SqlServerVersion.IsFeatureSupported(
                                        ProductFeature.AvailabilityGroups,
                                        SqlServerVersion.FromVersion(instance.SqlVersion))) 
                            {
                                BaseJob job = CreateJob(JobType.GatherInstanceVersion, instance);
                                jobs.Add(job);
                            }
                            else
                            {
                                // CreateJobs is an iterator, so AddRange enumerates it here and
                                // reads instance.IsAvailable at this moment.
                                jobs.AddRange(CreateJobs(instance));
                            }
                        }
                    }
                }

                // One timestamp for the whole batch, so every job is judged against the same
                // instant.
                DateTime now = DateTime.UtcNow;
                foreach (BaseJob job in jobs)
                {
                    // CreateJob returns null for a JobType it has no case for; such entries are
                    // skipped here.
                    if (job != null)
                    {
                        if (ignoreTime || job.IsTimeToRun(now))
                        {
                            AddJobToPool(job);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With a null instance, it yields the global jobs. Otherwise it yields an availability job
        /// first, then the version, configuration, database, capacity and performance jobs, but
        /// only when the instance is currently available.
        /// </summary>
        private IEnumerable<BaseJob> CreateJobs(Instance instance)
        {
            if (instance == null)
            {
                yield return CreateJob(JobType.DiscoverInstancesBrowserService, instance);
                yield return CreateJob(JobType.DiscoverInstancesOdbc, instance);
                yield return CreateJob(JobType.DiscoverInstancesActiveDirectory, instance);
                yield return CreateJob(JobType.DiscoverInstancesNetworkScan, instance);
                yield return CreateJob(JobType.GroomRepository, instance);
            }
            else
            {
                // The order the jobs are created and added to the job pool (as they are 
                // returned here) matters.  Be sure the first job is determining the probable
                // connectivity before adding other jobs so you don't get them all in a backlog
                // and time out waiting for a database to come online, etc.
                yield return CreateJob(JobType.InstanceAvailability, instance);

                // An unavailable instance gets only the availability job. When that job reports a
                // new connection, the completion handler queues the rest through
                // QueueJobsForAvailabilityChange.
                if (instance.IsAvailable)
                {
                    yield return CreateJob(JobType.GatherInstanceVersion, instance);
                    yield return CreateJob(JobType.GatherInstanceConfiguration, instance);
                    yield return CreateJob(JobType.DatabaseAvailability, instance);
                    
                    // Wait on performance until we've determined versions and availability
                    // it could be reporting fake info if versions can't even be determined.
                    yield return CreateJob(JobType.GatherInstanceCapacity, instance);
                    yield return CreateJob(JobType.GatherInstancePerformance, instance);
                }
            }
        }

        /// <summary>
        /// Maps each JobType to its job class and hands the scheduler to every job. The last three
        /// job kinds are built without the instance, so any instance passed for them is ignored.
        /// </summary>
        private BaseJob CreateJob(JobType jobType, Instance instance)
        {
            switch (jobType)
            {
                case JobType.DatabaseAvailability:
                    return new DatabaseAvailabilityJob(this, instance);
                case JobType.InstanceAvailability:
                    return new InstanceAvailabilityJob(this, instance);
                case JobType.GatherInstanceConfiguration:
                    return new GatherInstanceConfigurationJob(this, instance);
                case JobType.DiscoverInstancesBrowserService:
                    return new DiscoverInstancesBrowserServiceJob(this, instance);
                case JobType.DiscoverInstancesOdbc:
                    return new DiscoverInstancesOdbcJob(this, instance);
                case JobType.GatherInstanceCapacity:
                    return new GatherInstanceCapacityJob(this, instance);
                case JobType.GatherInstancePerformance:
                    return new GatherInstancePerformanceJob(this, instance);
                case JobType.GroomRepository:
                    return new GroomRepositoryJob(this, instance);
                case JobType.GatherInstanceVersion:
                    return new GatherInstanceVersionJob(this, instance);
                // No shown scheduling path asks for this type. It is reached only through
                // RunJobOutOfBounds(int, JobType).
                case JobType.DiscoverDomains:
                    return new DiscoverDomainsJob(this);
                case JobType.DiscoverInstancesActiveDirectory:
                    return new DiscoverInstancesActiveDirectoryJob(this);
                case JobType.DiscoverInstancesNetworkScan:
                    return new DiscoverInstancesNetworkScanJob(this);
            }
            // Any JobType without a case gives null, which QueueJobs and RunJobOutOfBounds both
            // skip.
            return null;
        }

        /// <summary>
        /// A null instance is ignored. Otherwise it wraps the instance in a one-item list and uses
        /// the same path as the collection overload.
        /// </summary>
        public void RunJobsOutOfBoundsForInstance(Instance i)
        {
            if (i == null) { return; }

            RunJobsOutOfBoundsForInstances(new List<Instance>() { i });
        }

        /// <summary>
        /// Queues the full job set for each instance immediately, ignoring schedules. The duplicate
        /// check in AddJobToPool still applies.
        /// </summary>
        public void RunJobsOutOfBoundsForInstances(IEnumerable<Instance> i)
        {
            if (!_initialized) { return; }
            if (i != null)
            {
                QueueJobs(i, true);
            }
        }

        /// <summary>
        /// Builds one job of the requested type and queues it out of band, then returns the job
        /// object whether or not AddJobToPool accepted it.
        /// </summary>
        public object RunJobOutOfBounds(int instance_id, JobType jt)
        {
            if (!_initialized) { return null; }
            Instance i = null;
            // Zero or a negative id means no instance, which suits the discovery and groom jobs. A
            // positive id must name an enabled, registered instance, or an ApplicationException is
            // thrown.
            if (instance_id > 0)
            {
                i = RepositoryManager.p_GetInstanceByID(instance_id);

                if (i == null)
                {
                    throw new ApplicationException(String.Format("The instance associated with id {0} was not found.", instance_id));
                }

                if (!i.Enabled)
                {
                    throw new ApplicationException(String.Format("Instance {0} is not enabled for data collection.", 
                        i.Name));
                }
                if (!i.IsRegistered)
                {
                    throw new ApplicationException(String.Format("Instance {0} is not registered for management.",
                        i.Name));
                }
            }

            // If CreateJob has no case for jt, job is null, RunJobOutOfBounds ignores it, and null
            // is returned.
            BaseJob job = CreateJob(jt, i);
            RunJobOutOfBounds(job);
            return job;
        }

        /// <summary>
        /// Builds a network-scan or Active Directory discovery job for the given ids. Any other
        /// jobType leaves job null, nothing is queued, and null is returned.
        /// </summary>
        public object RunDiscoverInstancesNetworkScanJob(JobType jobType, int[] ids)
        {
            if (!_initialized) { return null; }

            BaseJob job = null;

            if (jobType == JobType.DiscoverInstancesNetworkScan)
            {
                job = new DiscoverInstancesNetworkScanJob(this, ids);
            } 
            else if (jobType == JobType.DiscoverInstancesActiveDirectory)
            {
                job = new DiscoverInstancesActiveDirectoryJob(this, ids);
            }
            
            // The ids go into the job's constructor; queuing then goes through the same duplicate
            // check as every other job.
            RunJobOutOfBounds(job);

            return job;
        }

        /// <summary>
        /// Out-of-band jobs skip IsTimeToRun and join the same queue as scheduled jobs, so they run
        /// when the pool has capacity.
        /// </summary>
        public void RunJobOutOfBounds(BaseJob job)
        {
            if (!_initialized) { return; }

            // Run this job in a thread with the same priority (queue up to run 
            // as soon as there is resources available).

            if (job != null && _jobPool != null)
            {
                // Needs the pool from Start. After SetupForTests or a clean Stop, _jobPool is null
                // and the job is silently dropped.
                AddJobToPool(job);
            }
        }

        /// <summary>
        /// This is the single entry into the work queue. The job is added to _ourJobs under its
        /// lock before it goes to _jobPool, so the completion handler can find it to remove it.
        /// </summary>
        private void AddJobToPool(BaseJob job)
        {
            using (logX.DebugCall(string.Format("Scheduler.AddJobToPool({0})", job)))
            {
                // While suspended, every job is dropped here, whether it is scheduled, out of band
                // or an availability requeue.
                if (_suspended)
                {
                    return;
                }

                lock (_ourJobs)
                {
                    // Linear scan; the lock keeps the check and the Add together, so two threads
                    // can't both pass the check for the same type and instance.
                    foreach (BaseJob _job in _ourJobs)
                    {
                        if (_job.JobType == job.JobType &&
                            _job.SQLInstanceID == job.SQLInstanceID)
                        {
                            if (_job.State == WorkItemState.Queued ||
                                _job.State == WorkItemState.Scheduled ||
                                _job.State == WorkItemState.Running)
                            {
                                logX.WarnFormat("Job Pool Throttling: Job ({0}) For Instance ({1}) is already queued or running.  Not adding another to the queue.",
                                    job.JobType.GetDescription(),
                                    job.SQLInstanceID);
                                return;
                            }
                        }
                    }
                    // Tracked before it is queued, so a fast completion can't fire for a job that
                    // is not in the list yet.
                    _ourJobs.Add(job);
                }
                // Called outside the _ourJobs lock. The WorkQueue decides when the job runs,
                // within ConcurrentLimit and the worker threads.
                _jobPool.Add(job);
            }
        }

        /// <summary>
        /// Runs when the WorkQueue reports a finished item. It removes the job from tracking, runs
        /// the job's completion action, requeues collection when an instance has just connected,
        /// and then disposes the item.
        /// </summary>
        private void jobPool_CompletedWorkItem(object sender, WorkItemEventArgs e)
        {
            using (logX.DebugCall(string.Format("jobPool_CompletedWorkItem({0})", e.WorkItem)))
            {
                // While suspended, it returns before all of this, so the finished job stays in
                // _ourJobs and is not disposed here.
                if (_suspended)
                {
                    return;
                }

                lock (_ourJobs)
                {
                    // Removing the job first means AddJobToPool's duplicate check no longer sees
                    // it when the requeue below adds a new job of the same type for the same
                    // instance.
                    if (!_ourJobs.Remove(e.WorkItem as BaseJob))
                    {
                        logX.WarnFormat("Job pool says job completed, but we couldn't find it: {0}", e.WorkItem);
                    }
                }


                BaseJob job;
                job = (e.WorkItem as BaseJob);
                if ( job != null)
                {
                    // Called only for items that are BaseJob instances; other work items skip it.
                    job.ExceuteOnJobCompleteAction();
                }

                // check if an instance becomes available so we can queue up the correct jobs
                InstanceAvailabilityJob iaJob;
                // Only availability jobs can trigger the requeue; every other job type skips it.
                iaJob = (e.WorkItem as InstanceAvailabilityJob);
                if (iaJob != null)
                {
                    QueueJobsForAvailabilityChange(iaJob);
                }
                
                // Dispose the job since we're done with it.
                IDisposable disposable = e.WorkItem as IDisposable;
                // Disposal comes last, because the completion action and the requeue both still
                // read the job's properties.
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
        }

        /// <summary>
        /// Queues the full job set for an instance only when its availability job reports it newly
        /// connected. The repository is read again so that IsAvailable and the version are current
        /// when CreateJobs runs.
        /// </summary>
        private void QueueJobsForAvailabilityChange(InstanceAvailabilityJob ia)
        {
            if (ia == null) { return; }

            // An instance that stays connected, or that goes offline, is left to the normal timer
            // scans.
            if (!ia.AvailabilityChangedToConnected) { return; }
            
            logX.InfoFormat("Instance {0} is now connected.  All data collection jobs will be queued for the instance.",
                    ia.SQLInstanceName);

            // ignoreTime is true, so capacity, performance and the other jobs start at once rather
            // than at their next scheduled time.
            Instance i = RepositoryManager.p_GetInstanceByID(ia.SQLInstanceID);
            QueueJobs(new List<Instance>() { i }, true);

        }

        /// <summary>
        /// If the queue reports itself empty while _ourJobs still holds entries, those entries are
        /// cleared so old jobs don't block new ones in the duplicate check.
        /// </summary>
        private void jobPool_AllWorkCompleted(object sender, EventArgs e)
        {
            using (logX.DebugCall())
            {
                if (_suspended)
                {
                    return;
                }

                lock (_ourJobs)
                {
                    // An empty list needs no action. Any leftover count is logged before clearing.
                    if (_ourJobs.Count != 0)
                    {
                        logX.WarnFormat("Job pool says all work has been completed.  But we still have {0} jobs in our list",
                            _ourJobs.Count);
                        _ourJobs.Clear();
                    }
                }
            }
        }

        #region JobPool creation and shutdown

        /// <summary>
        /// Creates the thread pool object that is used to run jobs
        /// </summary>
        private void CreateJobPool()
        {
            // The thread pool starts at one thread and grows to _maxThreads. Both event handlers
            // are attached before any job is added, so no completion is missed.
            _jobPool = new WorkQueue();
            _jobPool.ConcurrentLimit = _maxConcurrentThreads;
            _jobPool.WorkerPool = new WorkThreadPool(minThreads: 1, maxThreads: _maxThreads);
            _jobPool.AllWorkCompleted += new EventHandler(jobPool_AllWorkCompleted);
            _jobPool.CompletedWorkItem += new WorkItemEventHandler(jobPool_CompletedWorkItem);
        }

        // Shutdown the thread pool used to run jobs.
        private bool JobPoolShutdown(int maxTimeout)
        {
            // Returns true when the pool is empty and has been released, and false when running
            // jobs outlast maxTimeout minutes or when waiting throws. A null pool counts as
            // already shut down.
            if (_jobPool != null)
            {
                // Remove any jobs queued up in the pool
                _jobPool.Clear();

                // Wait until anything currently running finishes before real shutdown
                bool firstpass = true;
                // Measures the total wait across all 20-second WaitAll rounds.
                DateTime startwait = DateTime.UtcNow;
                while (_jobPool.Count != 0)
                {
                    if (firstpass)
                    {
                        firstpass = false;
                        logX.Debug("Waiting for all processing threads to finish before stopping scheduler.");
                    }

                    try
                    {
                        // Each round waits up to 20 seconds. When WaitAll reports not done and
                        // items remain, the elapsed time is checked.
                        if (!_jobPool.WaitAll(new TimeSpan(0, 0, 20)) && _jobPool.Count != 0 )
                        {
                            logX.DebugFormat("Waiting for {0} processing threads to complete before shutting down.", _jobPool.Count);
                            // With maxTimeout = 2, the check only succeeds once more than 120
                            // seconds have passed. Elapsed time is checked after each 20-second
                            // round, so the loop gives up at about the 140-second check.
                            if ((DateTime.UtcNow - startwait) > new TimeSpan(0, 0, maxTimeout, 0, 0))
                            {
                                return false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionLogger.Log(logX, "Error waiting on job pool threads:", ex);
                        // A failure while waiting counts as a failed shutdown, and Stop then kills
                        // the process.
                        return false;
                    }
                }

                // Released only after the queue is empty. After this, Ready is false and any later
                // timer callback skips its scan.
                _jobPool = null;
                return true;
            }
            return true;
        }

        #endregion JobPool creation and shutdown

        #region Connect to the Repository

        /// <summary>
        /// Polls the repository connection status once a second. It returns true as soon as the
        /// status is Connected, and false if the scheduler is stopped or the wait runs out.
        /// </summary>
        private bool CheckRepositoryConnection()
        {
            _currentStatus = SchedulerStatus.CheckingDatabaseConnection;

            int tries = 0;
            // If the repository is already connected, the loop body never runs and the method
            // returns true at once.
            while (RepositoryManager.RepositoryConnectionStatus != RepositoryConnectionStatus.Connected)
            {
                if (_stopped)
                {
                    return false;
                }
                _currentStatus = SchedulerStatus.WaitingForRepositoryConnection;
                Thread.Sleep(TimeSpan.FromSeconds(1));

                // Only wait for 30 minutes for the connection.  Then we need to be restarted.
                if (++tries > 1800)
                {
                    // The pre-increment passes 1800 on try 1801, after about 1800 one-second
                    // sleeps.
                    return false;
                }
            }
            return true;
        }
        #endregion Connect to the Repository

        #region ThreadTools

        /// <summary>
        /// Signature of the inline work that RunWithTimeout runs on its own thread.
        /// </summary>
        public delegate void RunWithTimeoutMethod();
        /// <summary>
        /// Runs the method on a new named thread and polls it once a second. If the method finishes
        /// in time, any exception it threw is rethrown here. If maxDuration runs out, the thread is
        /// aborted and a TimeoutException is thrown. A stopping scheduler aborts the thread early.
        /// </summary>
        public static void RunWithTimeout(Scheduler scheduler, string name, TimeSpan maxDuration, RunWithTimeoutMethod method)
        {
            // Run an inline method within a thread and wait around for it to complete or timeout.
            // If it completes successfully, an exception from the inline method will be logged and re-thrown in this thread.
            Exception methodException = null;
            // The lambda logs the method's exception and keeps it in the captured local, so the
            // calling thread can rethrow it after the join.
            ThreadStart threadStart = new ThreadStart(() =>
            {
                try
                {
                    method();
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(logX, "RunWithTimeout method failed with:", ex);
                    methodException = ex;
                }
            });

            Thread t = new Thread(threadStart);
            if (string.IsNullOrEmpty(name))
            {
                t.Name = "RunWithTimeout";
            }
            else
            {
                t.Name = name;
            }

            // Ends true if the worker finished or was aborted because the scheduler stopped. It
            // stays false only when maxDuration runs out, and that case produces the
            // TimeoutException below.
            bool timedout = false;
            try
            {
                t.Start();
                DateTime startwait = DateTime.UtcNow;
                // With a zero or negative maxDuration, the loop never runs, timedout stays false,
                // and the call always ends in a TimeoutException.
                while ((DateTime.UtcNow - startwait) < maxDuration)
                {
                    // Join returns true once the thread has ended, so a true result here means the
                    // method finished.
                    timedout = t.Join(new TimeSpan(0, 0, 1));
                    if (timedout)  // the thread has completed.
                    {
                        break;
                    }
                    else
                    {
                        // Probably need to abort if the scheduler is stopping.
                        if (scheduler != null && scheduler._stopped)
                        {
                            // Reached when Stop has set _stopped. Because timedout is then set
                            // true, no TimeoutException follows, and only an exception kept by the
                            // lambda is rethrown.
                            logX.WarnFormat("Service engine is shutting down.  Aborting thread ({0})", t.Name);
                            t.Abort();
                            timedout = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)  // only thread start or thread abort can fail.  Ignore the join exceptions. 
            {
                // Only a failure to start or abort is expected here. The worker is aborted if it
                // still reports one of the live states listed below.
                ExceptionLogger.Log(logX, "RunWithTimeout thread exception", ex);
                // Exact comparisons: a thread whose ThreadState combines several flags matches
                // none of these values and is not aborted.
                if (t.ThreadState == System.Threading.ThreadState.Background ||
                    t.ThreadState == System.Threading.ThreadState.Running ||
                    t.ThreadState == System.Threading.ThreadState.Suspended ||
                    t.ThreadState == System.Threading.ThreadState.WaitSleepJoin)
                {
                    try
                    {
                        t.Abort();
                        timedout = true;
                    }
                    catch (Exception ex2)
                    {
                        ExceptionLogger.Log(logX, "RunWithTimeout thread abort exception", ex2);
                    }
                }
            }

            // If we got timed out, abort outselves.  Aborting the thread isn't guaranteed to
            // actually kill it, so we don't know for sure whether it'll try and accomplish its task later.
            if (!timedout)
            {
                // maxDuration ran out. The message gives the limit in seconds, for example 30 for
                // TimeSpan.FromSeconds(30).
                string msg = string.Format("The request was canceled because it took longer than {0} seconds.", maxDuration.TotalSeconds);
                logX.Warn(msg);

                // The abort comes before the join loop below, so the wait has a chance to end.
                t.Abort(); // Attempt to allow main thread to terminate if service is stopping.  Don't want slowness hanging the service shutdown.
                
                // Waits in one-second steps for the aborted thread to end. If the scheduler stops
                // during the wait, it throws right away instead of waiting on.
                while (!t.Join(TimeSpan.FromSeconds(1)))
                {
                    if (scheduler != null && scheduler._stopped)
                    {
                        logX.WarnFormat("Scheduler is stopped. Aborting wait ({0})", t.Name);
                        throw new TimeoutException(msg);
                    }
                }
                // Thrown after the aborted worker has ended, so the caller learns that the work
                // did not finish.
                throw new TimeoutException(msg);
            }

            // Reached only when the worker finished or was aborted on stop; the method's own
            // exception object is rethrown to the caller.
            if (methodException != null)
            {
                throw methodException;
            }
        }
        #endregion ThreadTools

        #region DisposeMethods

        /// <summary>
        /// Releases the timer and suppresses finalization. Stopping the job pool is left to Stop.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _isDisposed check makes repeated calls harmless. Only the timer is released; with
        /// disposing false, nothing is released.
        /// </summary>
        void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    if (_timer != null)
                    {
                        _timer.Dispose();
                        _timer = null;
                    }
                }
            }
            // Set after every call, whether or not anything was released.
            _isDisposed = true;
        }

        #endregion DisposeMethods

    }
}

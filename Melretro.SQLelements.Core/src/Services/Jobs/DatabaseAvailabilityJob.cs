/*
 * Runs against one instance, each minute by default. It records the run, skips a missing or
 * disabled instance, opens a connection, checks the version and collects database states, then
 * stores a state for each known, non-removed database. After that it evaluates the database state
 * alert for each enabled, non-removed database. An unreachable instance, an unsupported version or
 * invalid collected data each end the run before the alert pass.
 */
using System;
using System.Linq;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core.Alerts;
using Melretro.SQLelements.Core.Enums;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services.Collectors;
using TracerX;

namespace Melretro.SQLelements.Core.Services.Jobs
{
    /// <summary>
    /// Reads the state of each database of the instance, stores it and raises or clears the
    /// database state alert. A database no longer on the instance is stored as Deleted; when the
    /// instance cannot be reached every database is stored as InstanceDown.
    /// </summary>
    class DatabaseAvailabilityJob : BaseJob
    {
        static Logger logX = Logger.GetLogger("DatabaseAvailabilityJob");

        public DatabaseAvailabilityJob(Scheduler scheduler, Instance instance)
            : base(scheduler, JobType.DatabaseAvailability, instance)
        {
        }

        public override JobSchedule GetDefaultJobSchedule()
        {
            return new JobSchedule { JobType = this.JobType, SQLInstanceID = this.SQLInstanceID, Active = true, RunEvery = JobSchedule.RunEveryMinute };
        }

        public override void SubJobPerform()
        {
            using (logX.InfoCall(string.Format("DatabaseAvailabilityJob.SubJobPerform({0})", this.SQLInstanceName)))
            {
                // Recorded before any check, so a disabled instance or a failing run still counts
                // as having run.
                UpdateLastRun();
                try
                {
                    if (this._SQLInstance == null || !this._SQLInstance.Enabled)
                    {
                        return;
                    }

                    ISqlConnection conn;
                    // A separate try tells an unreachable instance apart from other failures: it
                    // is stored as down, where the outer catch would only log it.
                    try
                    {
                        conn = this._SQLInstance.OpenConnection();
                    }
                    catch (Exception ex)
                    {
                        logX.InfoFormat("Instance {0} is not reachable: {1}", this.SQLInstanceName, ex.Message);
                        RepositoryManager.p_UpdateDatabaseAvailabilityAll(this.SQLInstanceID, DatabaseAvailability.InstanceDown);
                        // Returns before the alert pass, so the state alert is not evaluated here
                        // for a down instance.
                        return;
                    }

                    using (conn)
                    {
                        SqlServerVersion version;
                        // An unsupported version ends the run without storing states or processing
                        // alerts.
                        if (!IsSupportedVersion(conn, out version))
                        {
                            return;
                        }

                        var collector = new DatabaseAvailabilityCollector(version, new CollectorState(this._SQLInstance.GetConnectionInfo(), conn, null));
                        collector.Run();
                        if (!collector.IsDataValid)
                        {
                            return;
                        }

                        foreach (Database db in RepositoryManager.p_GetDatabases(this.SQLInstanceID).Where(d => !d.IsRemoved))
                        {
                            // The third argument of string.Compare is ignoreCase, so "Sales"
                            // matches "SALES" unless the instance is case sensitive.
                            var found = collector.Databases.FirstOrDefault(d => 0 == string.Compare(d.Name, db.Name, !this._SQLInstance.CaseSensitive));
                            if (found == null)
                                RepositoryManager.p_UpdateDatabaseAvailability(db.ID, DatabaseAvailability.Deleted, 0);
                            else
                                RepositoryManager.p_UpdateDatabaseAvailability(db.ID, found.State, found.Status);
                        }
                    }

                    // The run works on a copy of the definition held by AlertManager.Default.
                    DatabaseAlertDefinition stateAlert = (DatabaseAlertDefinition)AlertManager.Default[AlertMetrics.DatabaseState].Clone();
                    // Read again after the updates, so the alert sees the states just stored;
                    // disabled databases get a state but no alert.
                    foreach (Database db in RepositoryManager.p_GetDatabases(this.SQLInstanceID).Where(d => d.Enabled && !d.IsRemoved))
                    {
                        stateAlert.Process(this._SQLInstance, db.ID, db, this.JobType);
                    }
                    // Queued once, after every database was processed.
                    stateAlert.QueueNotifications();
                }
                catch (Exception ex)
                {
                    // Logged and not rethrown.
                    ExceptionLogger.Log(logX, string.Format("DatabaseAvailabilityJob.SubJobPerform() Exception for instance {0}", this.SQLInstanceName), ex);
                }
            }
        }
    }
}

/*
 * Runs hourly for one instance and records how full its databases, database files and host volumes
 * are, then raises or clears the capacity alerts. While the connection is open it checks the
 * server version, runs the database capacity collector and refreshes the stored volumes and mount
 * points through UpdateVolumes. After the connection is closed, and only if the capacity data is
 * valid, it reads the stored volumes and mount points back to build the volume map the alerts use.
 * It then matches each collected database to its stored record and writes database, file and
 * instance totals. Alert definitions are cloned per run and queue their notifications only after
 * every database and volume has been processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core.Alerts;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Repository.Types;
using Melretro.SQLelements.Core.Services.Collectors;
using TracerX;

namespace Melretro.SQLelements.Core.Services.Jobs
{
    /// <summary>
    /// Reads the size and use of every database file of the instance and the volumes of its host
    /// with their mount points, stores the database, file, instance and volume capacity, and
    /// raises or clears the data, log and volume capacity alerts.
    /// </summary>
    class GatherInstanceCapacityJob : BaseJob
    {
        static Logger logX = Logger.GetLogger("GatherInstanceCapacityJob");

        public GatherInstanceCapacityJob(Scheduler scheduler, Instance instance)
            : base(scheduler, JobType.GatherInstanceCapacity, instance)
        {
        }

        public override JobSchedule GetDefaultJobSchedule()
        {
            // New schedules for this job start active and run once an hour.
            return new JobSchedule { JobType = this.JobType, SQLInstanceID = this.SQLInstanceID, Active = true, RunEvery = JobSchedule.RunEveryHour };
        }

        public override void SubJobPerform()
        {
            using (logX.InfoCall(string.Format("GatherInstanceCapacityJob.SubJobPerform({0})", this.SQLInstanceName)))
            {
                // The last run time is updated before any check, so it moves forward even when the
                // instance is missing or disabled or the run fails.
                UpdateLastRun();
                try
                {
                    // A missing or disabled instance is skipped, and nothing in the repository
                    // changes.
                    if (this._SQLInstance == null || !this._SQLInstance.Enabled)
                    {
                        return;
                    }

                    // This is declared outside the using block because its results are read after
                    // the connection has been disposed.
                    DatabaseCapacityCollector collector;
                    using (ISqlConnection conn = this._SQLInstance.OpenConnection())
                    {
                        SqlServerVersion version;
                        // When the version is not supported, the method returns before any
                        // collector runs or anything is stored.
                        if (!IsSupportedVersion(conn, out version))
                        {
                            return;
                        }
                        // A WmiHelper carrying the instance's WMI authentication is passed only
                        // when UseOleForWmi is false; otherwise the state gets null in its place.
                        var state = new CollectorState(this._SQLInstance.GetConnectionInfo(), conn, this._SQLInstance.UseOleForWmi ? null : new WmiHelper { Authentication = this._SQLInstance.WmiAuthToken });
                        collector = new DatabaseCapacityCollector(version, state);
                        collector.Run();
                        // This call needs the open connection to read the computer name. Because
                        // it runs before the IsDataValid check below, volumes and mount points are
                        // refreshed even when the database capacity data turns out to be invalid.
                        UpdateVolumes(version, state, conn);
                    }
                    // With invalid capacity data, no database, file or instance capacity is stored
                    // and no alert is processed in this run.
                    if (!collector.IsDataValid)
                    {
                        return;
                    }

                    // The list is read back after UpdateVolumes, so it reflects this run's refresh
                    // when the WMI data was valid.
                    var mountPoints = RepositoryManager.p_GetMountPoints(this.SQLInstanceID).Where(m => !m.IsRemoved).ToList();
                    // Each live volume is paired with the names of the live mount points that
                    // share its DeviceID. For example, a volume with two mount points on its
                    // DeviceID carries both names.
                    var volumes = RepositoryManager.p_GetVolumes(this.SQLInstanceID).Where(v => !v.IsRemoved)
                        .Select(v => new VolumeWithMountPoints(v, mountPoints.Where(m => m.DeviceID == v.DeviceID).Select(m => m.Name))).ToList();
                    var volumeMap = new VolumeMap(volumes);

                    // Each run works on its own clones of the three default alert definitions.
                    var dataAlert = (DatabaseDataCapacityAlertDefinition)AlertManager.Default[AlertMetrics.DatabaseDataGettingFull].Clone();
                    var logAlert = (DatabaseLogCapacityAlertDefinition)AlertManager.Default[AlertMetrics.DatabaseLogGettingFull].Clone();
                    var volumeAlert = (InstanceVolumeAlertDefinition)AlertManager.Default[AlertMetrics.VolumeGettingFull].Clone();

                    var databases = RepositoryManager.p_GetDatabases(this.SQLInstanceID).Where(d => !d.IsRemoved).ToList();
                    int databaseCount = 0;
                    // Page totals are summed as long values across all matched databases.
                    long dataPages = 0, logPages = 0;
                    foreach (var capacity in collector.Databases)
                    {
                        // Names are compared case-insensitively unless the instance is case
                        // sensitive, and the first stored database that matches is used.
                        var db = databases.FirstOrDefault(d => 0 == string.Compare(d.Name, capacity.DatabaseName, !this._SQLInstance.CaseSensitive));
                        // A collected database with no stored, non-removed record is skipped. It
                        // adds nothing to the counts or totals and gets no alert.
                        if (db == null)
                        {
                            continue;
                        }

                        // Only matched databases are counted. For example, if five databases are
                        // collected and one has no stored record, databaseCount is 4.
                        databaseCount++;
                        dataPages += capacity.DataPageCount;
                        logPages += capacity.LogPageCount;
                        RepositoryManager.p_InsertUpdateDatabaseCapacity(db.ID, capacity.DataPageCount, capacity.LogPageCount, capacity.DataPercentUsed, capacity.LogPercentUsed);
                        foreach (var file in capacity.Files)
                        {
                            RepositoryManager.p_InsertUpdateDatabaseFileCapacity(db.ID, file.SqlFileID, file.PageCount, file.PercentUsed);
                        }

                        // Capacity is stored for disabled databases too, but only enabled ones
                        // feed the data and log alerts.
                        if (db.Enabled)
                        {
                            dataAlert.Process(this._SQLInstance, db.ID, db.Name, capacity, volumeMap, this.JobType);
                            logAlert.Process(this._SQLInstance, db.ID, db.Name, capacity, volumeMap, this.JobType);
                        }
                    }
                    // These instance totals cover only the databases matched above.
                    RepositoryManager.p_InsertUpdateInstanceCapacity(this.SQLInstanceID, databaseCount, dataPages, logPages);

                    // Only the volumes that hold database files are watched.
                    foreach (var volume in volumes.Where(v => v.IsAlertable))
                    {
                        volumeAlert.Process(this._SQLInstance, volume, this.JobType);
                    }

                    // Notifications are queued only after every database and volume has been
                    // processed by its definition.
                    dataAlert.QueueNotifications();
                    logAlert.QueueNotifications();
                    volumeAlert.QueueNotifications();
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and not rethrown, so anything stored before the
                    // failure stays in the repository.
                    ExceptionLogger.Log(logX, string.Format("GatherInstanceCapacityJob.SubJobPerform() Exception for instance {0}", this.SQLInstanceName), ex);
                }
            }
        }

        /// <summary>
        /// Stores each volume of the host with its capacity and free space, and the directories it
        /// is mounted at; volumes and mount points no longer there are marked removed. Nothing is
        /// changed when WMI cannot be read.
        /// </summary>
        void UpdateVolumes(SqlServerVersion version, CollectorState state, ISqlConnection conn)
        {
            // This collector reuses the caller's version and CollectorState, including its open
            // connection and WMI helper.
            var volumeCollector = new WMIVolumeCollector(version, state);
            volumeCollector.Run();
            // If the volume data is invalid, the method returns before mount points are read, so
            // both stored lists stay unchanged.
            if (!volumeCollector.IsDataValid)
            {
                return;
            }

            // The physical NetBIOS name of the server is stored with each volume.
            string systemName = SqlServerHelper.GetComputerNamePhysicalNetBIOS(conn);
            // The map is keyed by DeviceID, ignoring case, and holds the repository ID returned
            // for each volume. If two collected volumes share a DeviceID, the later one's ID
            // replaces the earlier one.
            var volumeIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var volume in volumeCollector.Volumes)
            {
                volumeIds[volume.DeviceID] = RepositoryManager.p_InsertUpdateVolume(this.SQLInstanceID, volume.Name, volume.DeviceID, volume.DriveLetter,
                    volume.DriveType, volume.Capacity, volume.FreeSpace, systemName);
            }
            // Stored volumes whose ID was not returned in this run are marked removed.
            foreach (var volume in RepositoryManager.p_GetVolumes(this.SQLInstanceID).Where(v => !v.IsRemoved && !volumeIds.ContainsValue(v.ID)))
            {
                RepositoryManager.p_RemoveVolume(volume.ID);
            }

            var mountPointCollector = new WMIMountPointCollector(version, state);
            mountPointCollector.Run();
            // If the mount point data is invalid, the volumes stay updated but the stored mount
            // points are left unchanged.
            if (!mountPointCollector.IsDataValid)
            {
                return;
            }

            var mountPointIds = new List<int>();
            foreach (var mountPoint in mountPointCollector.MountPoints)
            {
                int volumeId;
                // A mount point whose volume was not collected in this run is not stored. If it
                // was stored before, the removal pass below marks it removed.
                if (volumeIds.TryGetValue(mountPoint.Volume, out volumeId))
                {
                    mountPointIds.Add(RepositoryManager.p_InsertUpdateMountPoint(volumeId, mountPoint.Directory));
                }
            }
            // Stored mount points not returned by p_InsertUpdateMountPoint in this run are marked
            // removed.
            foreach (var mountPoint in RepositoryManager.p_GetMountPoints(this.SQLInstanceID).Where(m => !m.IsRemoved && !mountPointIds.Contains(m.ID)))
            {
                RepositoryManager.p_RemoveMountPoint(mountPoint.ID);
            }
        }
    }
}

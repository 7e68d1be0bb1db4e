using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using TracerX;

using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Core.Interfaces;
using Melretro.SQLelements.Core.Local;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services;
using Melretro.SQLelements.Core.Services.Collectors.SQL;
using Melretro.SQLelements.Core.Services.Jobs;
using Melretro.SQLelements.Core.Repository.Types;

namespace Melretro.SQLelements.Core.Alerts
{
    /// <summary>
    /// This alert is in the database category; the alert triggers for databases who reach
    /// capacity on its data files
    /// </summary>
    internal class DatabaseDataCapacityAlertDefinition : BulkAlertDefinition
    {
        /// <summary>
        /// Processes the database, raises or clears the alert 
        /// </summary>
        /// <remarks>
        /// This method processes the database that will raise or clear the alert.
        /// </remarks>
        /// <param name="instance">The instance to whom this database belongs </param>
        /// <param name="database">The database we want to process that will raise or clear an alert </param>
        internal void Process(Instance instance, int database_id, string database_name, DatabaseCapacity_Database database, VolumeMap volumes, JobType jobType)
        {
            // Exceptions are logged and not rethrown, so a failure on one database does not reach
            // the caller.
            try
            {
                // Missing volume information is allowed. File growth then falls back to the file's
                // maximum or current size.
                if (volumes == null || volumes.Count == 0)
                    _logX.Debug("Processing database capacity alerts without volume information");

                double? value;
                Severity severity;
                severity = Evaluate(instance, database_id, database, volumes, out value);
                // Clear is also called when the alert is disabled, so turning it off removes an
                // alert already raised.
                if (!IsEnabled || severity == Severity.OK)
                    Clear(instance, database_id);
                else
                    Raise(instance, database_id, database_name, (DatabaseCapacity_Database)database, severity, value, jobType);
            }
            catch (Exception ex)
            {
                _logX.ErrorFormat("Exception processing database alerts for database {0} in job {1}: {2}", database_name, jobType, ex);
            }
        }

        /// <summary>
        /// sqlFileType keeps its field default here; the log subclass sets it to SqlFileType.Log.
        /// </summary>
        public DatabaseDataCapacityAlertDefinition()
        {
            // data files are the default sqlFileType
        }

        /// <summary>
        /// Evaluates the database, returns the encountered severity
        /// </summary>
        /// <remarks>
        /// This method evaluates the database and compares the database's capacity
        /// with the Critical, Warning and Informational thresholds configured.
        /// </remarks>
        /// <param name="instance">The instance to whom this database belongs </param>
        /// <param name="database_id">The id of the database on the sql server instance </param>
        /// <param name="database">The database to evaluate </param>
        /// <param name="value">Computed capacity</param>
        /// <returns>Returns the severity  </returns>
        internal virtual Severity Evaluate(Instance instance, int database_id, DatabaseCapacity_Database database, VolumeMap volumes, out double? value)
        {
            if (!_metadata.Enabled)
            {
                value = null;
                return Severity.OK;
            }
            // GetThreshold ignores its arguments, so every database is compared against the
            // default threshold.
            AlertThreshold threshold = _thresholds.GetThreshold(instance.ID, database_id, null, null);
            DatabaseFileCollection filesettings = RepositoryManager.p_GetDatabaseFiles(database_id);
            double capacity = GetValue(database, filesettings, volumes);
            value = capacity;

            // Levels are checked from Critical down and each comparison is inclusive. With
            // Critical 90 and Warning 80, a capacity of 85 gives Warning and 90 gives Critical.
            if (_metadata.IsCriticalSupported && capacity >= threshold.Critical)
                return Severity.Critical;
            if (_metadata.IsWarningSupported && capacity >= threshold.Warning)
                return Severity.Warning;
            if (_metadata.IsInformationalSupported && capacity >= threshold.Informational)
                return Severity.Informational;
            return Severity.OK;
        }

        const int MB = 1048576;
        protected int sqlFileType;

        protected virtual double GetValue(DatabaseCapacity_Database database, DatabaseFileCollection filesettings, VolumeMap volumes)
        {
            // Covert volumes (dictionary of volume-names and free-space) to array of (volume-name, free-space, volume-info)
            // where volume info also contains list of mount point paths.
            List<Object[]> volumedata = new List<object[]>();
            // This list is built on every call, so the free space decremented below is shared only
            // among the files of this one database.
            if (volumes != null)
            {
                foreach (var kvp in volumes)
                {
                    // Free space is stored boxed, and the later casts to long require it to be a
                    // long or unboxing throws InvalidCastException.
                    volumedata.Add(new Object[] { kvp.Key, kvp.Value.FreeSpace, kvp.Value });
                }
            }

            double usedMB = 0;
            double sizeMB = 0;
            foreach (DatabaseCapacity_File file in database.Files)
            {
                // Files with no matching setting, or of the other file type, are left out of both
                // totals.
                DatabaseFile dbfile = filesettings.FirstOrDefault(f => f.SqlFileID == file.SqlFileID);
                if (dbfile != null)
                {
                    if (dbfile.SqlFileType == sqlFileType)
                    {
                        // either the data file or the log file

                        Object[] volume = FindMatchingVolume(dbfile, volumedata);
                        double dbgrowthMB = GetDatabaseFileMaxGrowthMB(file, dbfile, volume);
                        // If growth cannot be computed for a single file, the whole database
                        // reports 0% full.
                        if (Double.IsNaN(dbgrowthMB) || Double.IsInfinity(dbgrowthMB))
                        {
                            if (volume != null)
                                _logX.Debug("Database {0} - volume is {1} with size {2}", database.DatabaseName, volume[0], volume[1]);
                            _logX.Debug("Database {0} - File {1} used={2} size={3} maxsiz={4}", database.DatabaseName, dbfile.PhysicalName, file.UsedMB, file.SizeMB, dbfile.MaxSize);
                            _logX.Debug("Not able to calculate database growth for database {0} - returning 0% full.", database.DatabaseName);
                        return 0;
                        }
                        sizeMB += dbgrowthMB;
                        usedMB += file.UsedMB;
                    }
                }
            }
            // For example, 600 MB used in files that can reach 2000 MB gives 30. No matching files
            // gives 0/0, which is NaN and is reported as 0. A zero size with space used gives
            // infinity, which is capped at 100.
            double percentUsed = usedMB / sizeMB * 100;
            if (Double.IsNaN(percentUsed))
                return 0;
            if (percentUsed >= 100)
                return 100;
            return percentUsed;
        }

        protected double GetDatabaseFileMaxGrowthMB(DatabaseCapacity_File capfile, DatabaseFile dbfile, Object[] volume)
        {
            long usedBytes = (long)(capfile.UsedMB * MB);
            long sizeBytes = (long)(capfile.SizeMB * MB);
            double maxdbgrowthBytes = 0;
            // MaxSize is multiplied by 8192, so it counts 8 KB pages, and -1 is treated as no
            // limit. For example, 600 MB used, unlimited MaxSize and 1400 MB free give 2000 MB,
            // and the volume's free space drops to 0.
            if (dbfile.Growth == 0)
            {
                // file growth is restricted.
                maxdbgrowthBytes = sizeBytes;
            }
            else if (volume != null)
            {
                // File growth is possible.
                if ((long)volume[1] <= 0)
                {
                    // No space on this volume to grow.
                    maxdbgrowthBytes = sizeBytes;
                }
                else if (dbfile.MaxSize != -1)
                {
                    // Growth possible but the db file can't grow bigger than dbfile.MaxSize;
                    maxdbgrowthBytes = Math.Min((long)dbfile.MaxSize * 8192, usedBytes + (long)volume[1]);
                }
                else
                {
                    // Growth possible and db file can grow as big as the volume.
                    maxdbgrowthBytes = usedBytes + (long)volume[1];
                }
            }
            else
            {
                // No volume info 
                maxdbgrowthBytes = Math.Max((long)dbfile.MaxSize * 8192, sizeBytes);
            }
            // The volume freespace might be used by multiple data files.  Decrement it by the increase in max size for this db file.
            if (volume != null)
            {
                // Free space is reduced by the growth granted beyond current use and floored at 0,
                // so a later file on the same volume is limited to its current size. A file with
                // growth off still takes its size minus used space from the volume.
                volume[1] = (long)volume[1] - ((long)maxdbgrowthBytes - usedBytes);
                if ((long)volume[1] < 0)
                    volume[1] = 0;
            }
            return maxdbgrowthBytes / MB;
        }

        /// <summary>
        /// Find the volume data whose volume name is a prefix of the file's physical path
        /// and mark that volume as alertable.
        /// </summary>
        /// <param name="file">Database file.  If null, the function returns null.</param>
        /// <param name="volumedata">Volume name and Free space on that volume.</param>
        /// <returns>Matching volume data.</returns>
        protected Object[] FindMatchingVolume(DatabaseFile file, List<Object[]> volumedata)
        {
            if (file == null)
                return null;

            // Only the path is lowercased, so volume names must already be lowercase to match. The
            // first volume in enumeration order whose name prefixes the path wins.
            string v = file.PhysicalName.ToLower();

            // Volume name is always a string, and free space is always a long.
            Object[] volume = volumedata.FirstOrDefault(kvp => v.StartsWith((String)kvp[0]));

            if (volume != null)
            {
                // A matched volume with mount points is flagged alertable whenever a file matches
                // it, whatever the resulting severity.
                VolumeWithMountPoints mv = volume[2] as VolumeWithMountPoints;
                if (mv != null)
                    mv.IsAlertable = true;
            }
            return volume;
        }

        protected virtual void Clear(Instance instance, int database_id)
        {
            AlertKey key = new AlertKey(instance.ID, database_id);
            // The repository is written only when an alert was actually removed, so repeated OK
            // results cause no updates.
            bool cleared = AlertManager.Default.RemoveAlert(key, _metric);
            if (cleared)
                UpdateRepository(new Alert(key, _metric, Severity.OK));
        }

        protected virtual void Raise(Instance instance, int database_id, string database_name, DatabaseCapacity_Database database, Severity severity, double? value, JobType jobType)
        {
            AlertKey key = new AlertKey(instance.ID, database_id);
            Alert alert = new Alert(key, _metric, severity)
                {
                    Value = value,
                    InstanceName = instance.Name,
                    DatabaseName = database_name,
                    JobType = jobType
                };
            Raise(alert);
        }

        protected override void UpdateRepository(Alert alert)
        {
            try
            {
                // Failures are logged and swallowed, and AlertId then keeps its previous value.
                int alertId = RepositoryManager.p_InsertUpdateDatabaseAlert(alert);
                alert.AlertId = alertId;
            }
            catch (Exception ex)
            {
                _logX.Error("Error inserting/updating alert: ", ExceptionHelper.GetFullException(ex));
            }
        }

        protected static Logger _logX = Logger.GetLogger("DatabaseDataCapacityAlertDefinition");
    }
}

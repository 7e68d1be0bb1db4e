using System;

using Melretro.SQLelements.Core.Services.Collectors.SQL;

using JetBrains.Annotations;

namespace Melretro.SQLelements.Core.Alerts
{
    /// <summary>
    ///   Represents database back up alert for stale back ups
    /// </summary>
    internal class StaleBackUpAlertDefinition : DatabaseAlertDefinition
    {
        /// <summary>
        ///   evaluate this metric value against our threshold and return appropriate severity
        /// </summary>
        /// <param name = "instance">instance being evaluated</param>
        /// <param name = "database_id">database id</param>
        /// <param name = "database">database</param>
        /// <param name = "value">value of the thing</param>
        /// <returns>the severity</returns>
        internal override Severity Evaluate([NotNull] Repository.Data.Instance instance, int database_id,
                                            [NotNull] Interfaces.IDatabase database, out double? value)
        {
            // A database that was never backed up is left to the never-backed-up alert, so the two
            // do not fire together.
            if (database.LastFullBackup == default(DateTime) && database.LastDiffBackup == default(DateTime))
            {
                value = null;
                // no backups period                
                return Severity.OK;
            }

            // dont evaluate the replicas, because they will always have stale backups since they are replicas. their primary will always have backups
            if (database is DatabaseFiles_Database && ((DatabaseFiles_Database)database).IsHadrReplica)
            {
                value = null;
                return Severity.OK;
            }

            // Ages are rounded to whole days, e.g. 2.6 days becomes 3; a log backup never taken
            // gives a very large age.
            double full = Math.Round((DateTime.UtcNow - database.LastFullBackup).TotalDays);
            double diff = Math.Round((DateTime.UtcNow - database.LastDiffBackup).TotalDays);
            double log = Math.Round((DateTime.UtcNow - database.LastLogBackup).TotalDays);
            _logX.VerboseFormat("StaleBackUpAlertDefinition: {0} fulldays={1} diffdays={2} logdays={3}", database.Name, full, diff,
                                log);
            // The newer of full and differential sets the value, e.g. full 10 days and
            // differential 2 days give 2.
            value = Math.Min(full, diff);

            if (!_metadata.Enabled)
            {
                return Severity.OK;
            }

            AlertThreshold tp = _thresholds.GetThreshold(instance.ID, database_id);
            // Critical compares the full/differential age; it must come before the log check
            // because value is replaced below.
            if (_metadata.IsCriticalSupported && value > tp.Critical)
            {
                return Severity.Critical;
            }

            // Only FULL recovery databases take log backups, so only they get the Warning check on
            // log age.
            if (database.RecoveryModel == (int)Enums.DatabaseRecoveryModel.FULL)
            {
                // Log age is capped at the full backup age, so a missing log backup counts as old
                // as the last full backup.
                log = Math.Min(log, full);
                value = log;
                if (_metadata.IsWarningSupported && log > tp.Warning)
                {
                    return Severity.Warning;
                }
            }
            return Severity.OK;
        }
    }
}

/*
 * For FULL-recovery databases, measures the days between the most recent full or differential
 * backup and the last log backup, and grades that gap against thresholds. It runs only when the
 * stale-backup definition, fetched from AlertManager and cached in a static field, reports OK.
 * Otherwise the result is OK and the value comes from the stale check.
 */
using System;

using Melretro.SQLelements.Core.Services.Collectors.SQL;

namespace Melretro.SQLelements.Core.Alerts
{
    /// <summary>
    ///   Represents database back up alert
    /// </summary>
    internal class OddBackUpAlertDefinition : DatabaseAlertDefinition
    {
        /// <summary>
        ///   evaluate this metric value against our threshold and return appropriate severity
        /// </summary>
        /// <param name = "instance">instance being evaluated</param>
        /// <param name = "database_id">database id</param>
        /// <param name = "database">database</param>
        /// <param name = "value">value of the thing</param>
        /// <returns>the severity</returns>
        internal override Severity Evaluate(Repository.Data.Instance instance, int database_id, Interfaces.IDatabase database,
                                            out double? value)
        {
            // && binds tighter than ||, so the last clause means both the full and the
            // differential backup are missing.
            if (!_metadata.Enabled || database.RecoveryModel != (int)Enums.DatabaseRecoveryModel.FULL ||
                (database.LastFullBackup == default(DateTime)) && (database.LastDiffBackup == default(DateTime)))
            {
                value = null;
                return Severity.OK;
            }
            // The lookup happens once and is shared by every instance. A registered definition of
            // another type makes the cast throw, which Process swallows.
            if (stale == null)
            {
                stale = (StaleBackUpAlertDefinition) AlertManager.Default[AlertMetrics.DatabaseStaleBackup];
            }
            // stale.Evaluate also assigns value. When its result is not OK, OK is returned with
            // the stale check's value.
            if (stale.Evaluate(instance, database_id, database, out value) == Severity.OK)
            {
                DateTime most_recent = (database.LastDiffBackup > database.LastFullBackup
                                            ? database.LastDiffBackup
                                            : database.LastFullBackup);
                // Example: full backup 5 days ago, diff 2 days ago, log 1 day ago gives 1. A log
                // backup older than the latest backup gives a negative gap, which exceeds no
                // non-negative threshold.
                double timesincelog = (database.LastLogBackup - most_recent).TotalDays;
                value = timesincelog;
                AlertThreshold tp = _thresholds.GetThreshold(instance.ID, database_id);
                if (_metadata.IsCriticalSupported && timesincelog > tp.Critical)
                {
                    return Severity.Critical;
                }
                if (_metadata.IsWarningSupported && timesincelog > tp.Warning)
                {
                    return Severity.Warning;
                }
                if (_metadata.IsInformationalSupported && timesincelog > tp.Informational)
                {
                    return Severity.Informational;
                }
            }
            return Severity.OK;
        }

        private static StaleBackUpAlertDefinition stale;
    }
}

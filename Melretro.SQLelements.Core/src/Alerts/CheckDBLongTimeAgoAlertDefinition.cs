/*
 * Raises an alert when a database's last DBCC CHECKDB run is older than the configured day
 * thresholds. The reported value is the number of days since that run. A database with no recorded
 * run gets OK with a null value here; CheckDBNeverRunAlertDefinition raises on that same
 * condition.
 */
using System;

using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Services.Collectors.SQL;

using JetBrains.Annotations;

namespace Melretro.SQLelements.Core.Alerts
{
    /// <summary>
    ///   Represents a checkdb run long time ago alert
    /// </summary>
    internal class CheckDBLongTimeAgoAlertDefinition : DatabaseAlertDefinition
    {
        internal override Severity Evaluate([NotNull] Repository.Data.Instance instance, int database_id,
                                            [NotNull] Interfaces.IDatabase database, out double? value)
        {
            // Both the 1900-01-01 sentinel and default(DateTime) mean no run was recorded, so no
            // age can be computed.
            if ((database.LastDbccCheckdb == CHECKDB_DEFAULT_DATE) ||
                (database.LastDbccCheckdb == default(DateTime)))
            {
                value = null;
                return Severity.OK;
            }
            // Example: a run 10.5 days ago gives 10.5; the checks below use strict >, so a
            // threshold of 10 alerts but a threshold of 10.5 does not.
            double daysSinceLastRan = (DateTime.UtcNow - database.LastDbccCheckdb).TotalDays;
            value = daysSinceLastRan;

            // The value is assigned before this check, so even a disabled definition reports the
            // age.
            if (!_metadata.Enabled)
            {
                return Severity.OK;
            }

            AlertThreshold tp = _thresholds.GetThreshold(instance.ID, database_id);
            if (_metadata.IsCriticalSupported && daysSinceLastRan > tp.Critical)
            {
                return Severity.Critical;
            }
            if (_metadata.IsWarningSupported && daysSinceLastRan > tp.Warning)
            {
                return Severity.Warning;
            }
            if (_metadata.IsInformationalSupported && daysSinceLastRan > tp.Informational)
            {
                return Severity.Informational;
            }
            return Severity.OK;
        }
    }
}

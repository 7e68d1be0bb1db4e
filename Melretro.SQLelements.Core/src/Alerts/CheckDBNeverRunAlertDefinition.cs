/*
 * Raises the most severe supported level when a database has no recorded DBCC CHECKDB run, and OK
 * otherwise; it never reports a numeric value.
 */
using System;

using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Services.Collectors.SQL;

using JetBrains.Annotations;

namespace Melretro.SQLelements.Core.Alerts
{
    /// <summary>
    ///   Represents a checkdb never run alert
    /// </summary>
    internal class CheckDBNeverRunAlertDefinition : DatabaseAlertDefinition
    {
        internal override Severity Evaluate([NotNull] Repository.Data.Instance instance, int database_id,
                                            [NotNull] Interfaces.IDatabase database, out double? value)
        {
            value = null;
            if (!_metadata.Enabled)
            {
                return Severity.OK;
            }

            _thresholds.GetThreshold(instance.ID, database_id);
            // DateTime.MinValue equals default(DateTime), so these are the same two sentinels the
            // long-time-ago check skips.
            if ((database.LastDbccCheckdb == CHECKDB_DEFAULT_DATE) ||
                (database.LastDbccCheckdb == DateTime.MinValue))
            {
                // No threshold is compared. The first supported level from Critical down is
                // returned, and if none is supported the code falls through to OK.
                if (_metadata.IsCriticalSupported)
                {
                    return Severity.Critical;
                }
                if (_metadata.IsWarningSupported)
                {
                    return Severity.Warning;
                }
                if (_metadata.IsInformationalSupported)
                {
                    return Severity.Informational;
                }
            }
            return Severity.OK;
        }
    }
}

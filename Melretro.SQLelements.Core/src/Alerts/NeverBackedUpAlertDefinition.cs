using System;

using Melretro.SQLelements.Core.Services.Collectors.SQL;

using JetBrains.Annotations;

namespace Melretro.SQLelements.Core.Alerts
{
    /// <summary>
    ///   Represents a database never backed up alert
    /// </summary>
    internal class NeverBackedUpAlertDefinition : DatabaseAlertDefinition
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
            // No numeric value is stored for this alert; it is a yes or no condition.
            value = null;
            if (!_metadata.Enabled)
            {
                return Severity.OK;
            }

            // dont evaluate the replicas, because they will always have NO BACKUPS since they are replicas. their primary will always have backups
            if (database is DatabaseFiles_Database && ((DatabaseFiles_Database)database).IsHadrReplica)
                return Severity.OK;

            _thresholds.GetThreshold(instance.ID, database_id);
            // Alerts only when neither a full nor a differential backup was ever recorded; log
            // backups are not considered.
            if (database.LastFullBackup == DateTime.MinValue)
            {
                if (database.LastDiffBackup == DateTime.MinValue)
                {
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
            }
            return Severity.OK;
        }
    }
}

using TracerX;

using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Core.Interfaces;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services;
using Melretro.SQLelements.Core.Services.Jobs;
using Melretro.SQLelements.Core.Repository.Types;

namespace Melretro.SQLelements.Core.Alerts
{
    /// <summary>
    /// This alert is in the database category; the alert triggers for databases that have auto shrink turned on.
    /// </summary>
    internal class DatabaseAutoShrinkAlertDefinition : DatabaseAlertDefinition
    {
        /// <summary>
        /// Evaluate an instance's database.
        /// </summary>
        /// <remarks>
        /// This method evaluates instance databases for the Auto Shrink On alert condition.
        /// </remarks>
        /// <param name="instance">The instance to whom this database belongs</param>
        /// <param name="database_id">The id of the database on the sql server instance</param>
        /// <param name="database">The database to evaluate for auto shrink on</param>
        /// <param name="value">1 if auto shrink is on, otherwise 0</param>
        /// <returns>
        /// Returns the severity to be assigned to the alert.
        /// </returns>
        internal override Severity Evaluate(Instance instance, int database_id, IDatabase database, out double? value)
        {
            // The value is set before the enabled check, so a disabled alert still reports 1 or 0
            // rather than null.
            var v = database.IsAutoShrinkOn;
            value = v ? 1 : 0;
            if (!_metadata.Enabled)
                return Severity.OK;

            if (!v)
                return Severity.OK;

            // Severity is the highest level the metadata supports. When no level is supported the
            // result is OK, even with auto shrink on.
            if (_metadata.IsCriticalSupported)
                return Severity.Critical;
            if (_metadata.IsWarningSupported)
                return Severity.Warning;
            if (_metadata.IsInformationalSupported)
                return Severity.Informational;
            return Severity.OK;
        }
    }
}

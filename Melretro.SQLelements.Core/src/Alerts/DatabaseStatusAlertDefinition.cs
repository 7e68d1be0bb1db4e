/*
 * Grades a database's status against bitmask thresholds and reports its state as the alert value.
 * Only Repository.Data.Database objects are accepted. TranslateValue turns a stored state value
 * back into readable text.
 */
using System;

using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Core.Enums;

using JetBrains.Annotations;

namespace Melretro.SQLelements.Core.Alerts
{
    /// <summary>
    ///   Represents a database  status alert
    /// </summary>
    internal class DatabaseStatusAlertDefinition : DatabaseAlertDefinition
    {
        /// <summary>
        ///   evaluate this metric value against our threshold and return appropriate severity
        /// </summary>
        /// <param name="instance">instance being evaluated</param>
        /// <param name="database_id">database id</param>
        /// <param name="database">database</param>
        /// <param name="value">value of the thing</param>
        /// <returns>the severity</returns>
        internal override Severity Evaluate(Repository.Data.Instance instance, int database_id,
            Interfaces.IDatabase database, out double? value)
        {
            // For any other IDatabase implementation the cast yields null. The exception thrown
            // below is caught by Process in DatabaseAlertDefinition, so nothing is raised or
            // cleared.
            Repository.Data.Database database_instance = database as Repository.Data.Database;
            if (database_instance == null)
            {
                throw new ArgumentException("database object not correct type for this alert");
            }
            // The reported value is State, while the threshold tests below read Status.
            value = database_instance.State;

            if (!_metadata.Enabled)
            {
                return Severity.OK;
            }

            if (database_instance.State == 99) // connected to instance or permissions related issue
                return Severity.OK;

            if (database_instance.State == 0) // grey status, normal
                return Severity.OK;

            // Each threshold is cast to int and used as a bit mask. Critical is checked first,
            // then Warning, then Informational.
            AlertThreshold tp = _thresholds.GetThreshold(instance.ID, database_id);
            if (_metadata.IsCriticalSupported && Matches(database_instance.Status, (int)tp.Critical))
            {
                return Severity.Critical;
            }
            if (_metadata.IsWarningSupported && Matches(database_instance.Status, (int)tp.Warning))
            {
                return Severity.Warning;
            }
            if (_metadata.IsInformationalSupported && Matches(database_instance.Status, (int)tp.Informational))
            {
                return Severity.Informational;
            }
            return Severity.OK;
        }

        private bool Matches(int value, int threshold)
        {            
            // Any shared bit is a match. Example: threshold 6 (binary 110) and value 4 (binary
            // 100) give 4, which is a match; a threshold of 0 never matches.
            return ((threshold & value) != 0);
        }

        private static bool IsSet(DatabaseStatus value, DatabaseStatus flag)
        {
            return (value & flag) == flag;
        }

        /// <summary>
        /// Fractions are dropped by the int cast. A state defined in DatabaseAvailability yields
        /// its description, and an undefined one yields its number as text.
        /// </summary>
        internal override object TranslateValue(double? value)
        {
            // this is not just a number. need special handling
            if (!value.HasValue)
            {
                return "Unknown";
            }
            int state = (int)value.Value;
            string str_state = state.ToString();

            if (Enum.IsDefined(typeof(DatabaseAvailability), state))
                str_state = ((DatabaseAvailability)state).GetDescription();
            
            return string.Format("{0}", str_state);
        }

    }
}

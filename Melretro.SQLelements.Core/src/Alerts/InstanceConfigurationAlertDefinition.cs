/*
 * Alerts when an instance configuration option's in-use value differs from the single expected
 * value given at construction. Process evaluates the option, then clears or raises the alert.
 * Alerts are keyed by instance ID alone, so this definition's metric is the only thing that tells
 * options on the same instance apart. State changes are written with p_InsertUpdateInstanceAlert.
 */
using System;

using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services.Collectors.SQL;
using Melretro.SQLelements.Core.Services.Jobs;

using JetBrains.Annotations;

using TracerX;

namespace Melretro.SQLelements.Core.Alerts
{
    internal class InstanceConfigurationAlertDefinition : AlertDefinition
    {
        /// <summary>
        /// Shared by all instances of this definition; used only to log repository write failures.
        /// </summary>
        static Logger _logX = Logger.GetLogger("InstanceConfigurationAlertDefinition");

        /// <summary>
        /// happy value
        /// </summary>
        int _happyValue;
        /// <summary>
        /// happyValue is the only in-use value treated as OK.
        /// </summary>
        internal InstanceConfigurationAlertDefinition(int happyValue)
        {
            _happyValue = happyValue;
        }


        /// <summary>
        ///   Process the alert definition
        /// </summary>
        /// <param name="instance">
        ///   instance we are checking
        /// </param>
        /// <param name="option">instance option</param>
        /// <param name="jobType">job type</param>
        internal void Process([NotNull] Instance instance, [NotNull] InstanceConfigurationOption option, JobType jobType)
        {
            // Exceptions from evaluating, clearing or raising are swallowed and never reach the
            // caller.
            try
            {
                double? value;
                Severity severity = Evaluate(instance, option, out value);
                // A disabled definition also goes through Clear, which removes any alert raised
                // earlier for this instance and metric.
                if (!IsEnabled || severity == Severity.OK)
                {
                    Clear(instance,option);
                    return;
                }

                Raise(instance, option, severity, value, jobType);
            }
            catch
            {
                // parsing or something like that, fail silently for now
            }
        }

        /// <summary>
        ///   evaluate this metric value against our threshold and return appropriate severity
        /// </summary>
        /// <param name="instance">instance</param>
        /// <param name="value">value</param>
        /// <returns></returns>
        internal virtual Severity Evaluate([NotNull] Instance instance, [NotNull] InstanceConfigurationOption option, out double? value)
        {
            // The value is set before the enabled check, so it always carries the option's in-use
            // setting.
            value = (double)option.ValueInUse;
            if (!_metadata.Enabled)
            {
                return Severity.OK;
            }
            _thresholds.GetThreshold(instance.ID);
            // Example: with happyValue 0 and ValueInUse 1, the result is Critical if supported,
            // otherwise the next supported level. If no level is supported, or the values are
            // equal, the result is OK.
            if (option.ValueInUse != _happyValue)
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
            return Severity.OK;
        }

        /// <summary>
        ///   clear and repository stuff for this alert
        /// </summary>
        /// <param name="instance">instance</param>
        /// <param name="option">option</param>
        protected virtual void Clear([NotNull] Instance instance, [NotNull] InstanceConfigurationOption option)
        {
            // The option does not take part in the key. An OK record is written only when
            // RemoveAlert returns true.
            var key = new AlertKey(instance.ID);
            bool cleared = AlertManager.Default.RemoveAlert(key, _metric);
            if (cleared)
            {
                UpdateRepository(new Alert(key, _metric, Severity.OK));
            }
        }

        /// <summary>
        ///   raise and obviously repository stuff for this alert
        /// </summary>
        /// <param name="instance">instance</param>
        /// <param name="option">option</param>
        /// <param name="severity">severity</param>
        /// <param name="value">value</param>
        protected virtual void Raise([NotNull] Instance instance, [NotNull] InstanceConfigurationOption option, Severity severity, double? value,
                                     JobType jobType)
        {
            var key = new AlertKey(instance.ID);
            // The option itself is not stored on the alert; only its in-use value, the instance
            // name and the job type are.
            var alert = new Alert(key, _metric, severity) { Value = value, InstanceName = instance.Name, JobType=jobType };
            Raise(alert);
        }

        protected override void UpdateRepository([NotNull] Alert alert)
        {
            try
            {
                // The ID returned by the stored procedure is stored on the alert. Failures are
                // logged and not rethrown, so Clear and Raise finish normally.
                alert.AlertId = RepositoryManager.p_InsertUpdateInstanceAlert(alert);
            }
            catch (Exception ex)
            {
                _logX.Error("Error inserting/updating alert: ", ex.GetFullException());
            }
        }
    }
}

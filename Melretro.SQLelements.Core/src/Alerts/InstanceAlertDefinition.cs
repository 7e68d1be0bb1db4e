using System;

using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Core.Enums;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services.Collectors.SQL;
using Melretro.SQLelements.Core.Services.Jobs;

using JetBrains.Annotations;

using TracerX;

namespace Melretro.SQLelements.Core.Alerts
{
    /// <summary>
    /// Alert definition for a single numeric reading per instance, keyed only by instance ID, so
    /// each instance holds at most one alert for this metric.
    /// </summary>
    internal class InstanceAlertDefinition : AlertDefinition
    {
        private static Logger _logX = Logger.GetLogger("InstanceAlertDefinition");

        /// <summary>
        ///   Process the alert definition
        /// </summary>
        /// <param name="instance">
        ///   instance we are checking
        /// </param>
        /// <param name = "value">
        ///   value
        /// </param>
        /// <param name="jobType">job type</param>
        internal void Process([NotNull] Instance instance, double? value, JobType jobType)
        {
            // Any exception from evaluating, raising or clearing is swallowed here, so one bad
            // reading never stops the caller's loop over other instances.
            try
            {
                Severity severity = Evaluate(instance, value);
                // A disabled definition still clears, so turning an alert off removes any alert it
                // had already raised.
                if (!IsEnabled || severity == Severity.OK)
                {
                    Clear(instance);
                    return;
                }
                Raise(instance, severity, value, jobType);
            }
            catch
            {
                // parsing or something like that, fail silently for now
            }
        }

        /// <summary>
        ///   evaluate this metric value against our threshold and return appropriate severity
        /// </summary>
        /// <param name = "instance"></param>
        /// <param name = "value"></param>
        /// <returns></returns>
        internal virtual Severity Evaluate(Instance instance, double? value)
        {
            if (!_metadata.Enabled)
            {
                return Severity.OK;
            }
            AlertThreshold tp = _thresholds.GetThreshold(instance.ID);
            // A null reading is treated as 0, which with IsMoreBetter falls under every minimum
            // threshold and can raise an alert.
            double val = value.GetValueOrDefault();
            // When more is better, the thresholds descend, e.g. Informational 50, Warning 30,
            // Critical 10, and checks run from Critical up to Informational: a value of 25 is a
            // Warning.
            if (_metadata.IsMoreBetter)
            {
                // treat thresholds as minimums, ie alert if we've exceeded the lower limit

                if (_metadata.IsCriticalSupported && val <= tp.Critical)
                {
                    return Severity.Critical;
                }
                if (_metadata.IsWarningSupported && val <= tp.Warning)
                {
                    return Severity.Warning;
                }
                if (_metadata.IsInformationalSupported && val <= tp.Informational)
                {
                    return Severity.Informational;
                }

                return Severity.OK;
            }
            // treat thresholds as maximums, ie alert if we've exceeded the upper limit
            if (_metadata.IsCriticalSupported && val >= tp.Critical)
            {
                return Severity.Critical;
            }
            if (_metadata.IsWarningSupported && val >= tp.Warning)
            {
                return Severity.Warning;
            }
            if (_metadata.IsInformationalSupported && val >= tp.Informational)
            {
                return Severity.Informational;
            }
            return Severity.OK;
        }

        /// <summary>
        ///   clear and repository stuff for this alert
        /// </summary>
        /// <param name = "instance"></param>
        protected virtual void Clear([NotNull] Instance instance)
        {
            var key = new AlertKey(instance.ID);
            // The repository is only written when an alert was actually held, so repeated OK
            // readings do not cause repeated writes.
            bool cleared = AlertManager.Default.RemoveAlert(key, _metric);
            if (cleared)
            {
                UpdateRepository(new Alert(key, _metric, Severity.OK));
            }
        }

        /// <summary>
        ///   raise and obviously repository stuff for this alert
        /// </summary>
        /// <param name = "instance"></param>
        /// <param name = "severity"></param>
        /// <param name = "value"></param>
        /// <param name="jobType">job type</param>
        protected virtual void Raise([NotNull] Instance instance, Severity severity, double? value, JobType jobType)
        {
            var key = new AlertKey(instance.ID);
            var alert = new Alert(key, _metric, severity) {Value = value,InstanceName = instance.Name, JobType=jobType};
            Raise(alert);
        }

        protected override bool ShouldUpdateRepository([NotNull] Alert newAlert, [NotNull] Alert stateAlert)
        {
            if (!base.ShouldUpdateRepository(newAlert, stateAlert))
            {
                return false;
            }
            // Only InstanceSlow has a wait time; every other metric stores at once, once the base
            // check allows it.
            int minutes = 0;
            switch (newAlert.Metric)
            {
                case AlertMetrics.InstanceSlow:
                    minutes = CoreSettings.AvailabilitySlowAlertWaitTime;
                    break;

                default:
                    // do repository update for all other alert types
                    return true;
            }

            if (minutes <= 0)
            {
                // do repository update for zero minutes wait time
                return true;
            }

            var now = DateTime.UtcNow;
            // Waits from when the held alert started, e.g. a 10 minute wait and a start 4 minutes
            // ago skips the store until a later reading arrives 10 or more minutes after the
            // start.
            var diff = now - stateAlert.UTCStarted;
            var ret = diff.TotalMinutes >= minutes;
            if (!ret)
            {
                _logX.DebugFormat("Skipped repository update - key:[{0}] start:[{1}] now=[{2}] diff=[{3}] minutes", newAlert.Key,
                                  stateAlert.UTCStarted, now, diff.TotalMinutes);
            }
            return ret;
        }

        protected override void UpdateRepository([NotNull] Alert alert)
        {
            try
            {
                // The ID returned by the store is kept on the alert so later updates refer to the
                // same row.
                alert.AlertId = RepositoryManager.p_InsertUpdateInstanceAlert(alert);
            }
            catch (Exception ex)
            {
                _logX.Error("Error inserting/updating alert: ", ex.GetFullException());
            }
        }
    }
}

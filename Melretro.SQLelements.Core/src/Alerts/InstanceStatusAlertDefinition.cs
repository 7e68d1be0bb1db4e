using System;

using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Core.Enums;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services.Jobs;

using JetBrains.Annotations;

using TracerX;

namespace Melretro.SQLelements.Core.Alerts
{
    /// <summary>
    /// Alert definition for instance reachability, owning three metrics: InstanceDown,
    /// InstanceUnableToMonitor and InstanceUnableToMonitorHost.
    /// </summary>
    internal class InstanceStatusAlertDefinition : AlertDefinition
    {
        static Logger _logX = Logger.GetLogger("InstanceStatusAlertDefinition");

        /// <summary>
        ///   Process the alert definition
        /// </summary>
        /// <param name = "instance">instance definition</param>
        /// <param name = "availability">instance availability status</param>
        /// <param name="errorCode">error code</param>
        internal void Process([NotNull] Instance instance, InstanceAvailability availability, int errorCode = 0)
        {
            try
            {
                Severity severity = Evaluate(instance, availability, errorCode);
                if (!IsEnabled || severity == Severity.OK)
                {
                    Clear(instance);
                    return;
                }
                Raise(instance, severity, availability, errorCode);
            }
            catch
            {
                // parsing or something like that, fail silently for now
            }
        }

        /// <summary>
        /// Host-level availability is only evaluated while no SQL-level down or unable-to-monitor
        /// alert is held, so the SQL alert takes precedence.
        /// </summary>
        internal void Process([NotNull] Instance instance, WmiAvailability availability)
        {
            try
            {
                // if we are already generating alerts for SQL Server monitoring, do not process anything
                var key = new AlertKey(instance.ID);

                Alert alert = AlertManager.Default.FindAlert(key, AlertMetrics.InstanceDown);
                if (alert != null)
                {
                    return;
                }

                alert = AlertManager.Default.FindAlert(key, AlertMetrics.InstanceUnableToMonitor);
                if (alert != null)
                {
                    return;
                }

                // Clearing here also removes the SQL-level alerts, though the checks above return
                // before this point while either of them is held.
                Severity severity = Evaluate(instance, availability);
                if (!IsEnabled || severity == Severity.OK)
                {
                    Clear(instance);
                    return;
                }
                Raise(instance, severity, availability);
            }
            catch
            {
                // parsing or something like that, fail silently for now
            }
        }

        /// <summary>
        ///   evaluate this metric value against our threshold and return appropriate severity
        /// </summary>
        /// <param name = "instance">instance definition</param>
        /// <param name = "availability">instance availability status</param>
        /// <param name="errorCode">error code</param>
        /// <returns>alert severity</returns>
        internal virtual Severity Evaluate([NotNull] Instance instance, InstanceAvailability availability, int errorCode)
        {
            // Any state other than Connected, including AuthFailure and Unsupported, is Critical;
            // Raise then picks the metric.
            if (availability == InstanceAvailability.Connected)
            {
                return Severity.OK;
            }

            return Severity.Critical;
        }

        internal virtual Severity Evaluate(Instance instance, WmiAvailability availability)
        {
            if (availability == WmiAvailability.Connected)
            {
                return Severity.OK;
            }

            return Severity.Critical;
        }

        /// <summary>
        ///   clear and repository stuff for this alert
        /// </summary>
        /// <param name = "instance">SQL Server instance</param>
        protected virtual void Clear([NotNull] Instance instance)
        {
            // All three availability metrics are cleared together, so one Connected result clears
            // whichever of them was raised.
            var key = new AlertKey(instance.ID);
            bool cleared = AlertManager.Default.RemoveAlert(key, AlertMetrics.InstanceDown);
            if (cleared)
            {
                UpdateRepository(new Alert(key, AlertMetrics.InstanceDown, Severity.OK));
            }
            cleared = AlertManager.Default.RemoveAlert(key, AlertMetrics.InstanceUnableToMonitor);
            if (cleared)
            {
                UpdateRepository(new Alert(key, AlertMetrics.InstanceUnableToMonitor, Severity.OK));
            }

            cleared = AlertManager.Default.RemoveAlert(key, AlertMetrics.InstanceUnableToMonitorHost);
            if (cleared)
            {
                UpdateRepository(new Alert(key, AlertMetrics.InstanceUnableToMonitorHost, Severity.OK));
            }
        }

        /// <summary>
        ///   raise and obviously repository stuff for this alert
        /// </summary>
        /// <param name = "instance">SQL Server instance</param>
        /// <param name = "severity">alert severity</param>
        /// <param name = "availability">instance availability status</param>
        /// <param name="errorCode">error code</param>
        protected virtual void Raise([NotNull] Instance instance, Severity severity, InstanceAvailability availability, int errorCode)
        {
            var key = new AlertKey(instance.ID);
            AlertMetrics metric = AlertMetrics.InstanceDown;

            // down is 0, so we will always raise down. need to check for these state values
            // EX: SQL was up and went down and now we got auth failure or unsupported state.
            // we need to remove the alert otherwise it will never go away
            switch (availability)
            {
                // A switch from down to an auth failure or unsupported state must clear the down
                // alert first, otherwise it would stay raised with nothing left to clear it.
                case InstanceAvailability.AuthFailure:
                case InstanceAvailability.Unsupported:
                    metric = AlertMetrics.InstanceUnableToMonitor;
                    // clear
                    bool cleared = AlertManager.Default.RemoveAlert(key, AlertMetrics.InstanceDown);
                    if (cleared)
                    {
                        UpdateRepository(new Alert(key, AlertMetrics.InstanceDown, Severity.OK));
                    }
                    break;

                default:
                    break;
            }

            // The availability state is stored as the value so TranslateValue can turn it back
            // into a description.
            var alert = new Alert(key, metric, severity)
                {
                    Value = (double) availability,
                    InstanceName = instance.Name,
                    JobType = JobType.InstanceAvailability
                };
            
            Raise(alert);
        }

        /// <summary>
        ///   raise and obviously repository stuff for this alert
        /// </summary>
        /// <param name = "instance">SQL Server instance</param>
        /// <param name = "severity">alert severity</param>
        /// <param name = "availability">instance availability status</param>
        protected virtual void Raise([NotNull] Instance instance, Severity severity, WmiAvailability availability)
        {
            var key = new AlertKey(instance.ID);

            // A host-level alert replaces any SQL-level alerts, so these are cleared before
            // raising.
            bool cleared = AlertManager.Default.RemoveAlert(key, AlertMetrics.InstanceDown);
            if (cleared)
            {
                UpdateRepository(new Alert(key, AlertMetrics.InstanceDown, Severity.OK));
            }

            cleared = AlertManager.Default.RemoveAlert(key, AlertMetrics.InstanceUnableToMonitor);
            if (cleared)
            {
                UpdateRepository(new Alert(key, AlertMetrics.InstanceUnableToMonitor, Severity.OK));
            }

            var alert = new Alert(key, AlertMetrics.InstanceUnableToMonitorHost, severity)
            {
                Value = (double) availability,
                InstanceName = instance.Name,
                JobType = JobType.GatherInstancePerformance
            };
            
            Raise(alert);
        }

        protected override void UpdateRepository([NotNull] Alert alert)
        {
            try
            {
                alert.AlertId = RepositoryManager.p_InsertUpdateInstanceAlert(alert);
            }
            catch (Exception ex)
            {
                _logX.Error("Error inserting/updating alert: ", ex.GetFullException());
            }
        }

        protected override bool ShouldUpdateRepository([NotNull] Alert newAlert, [NotNull] Alert stateAlert)
        {
            if (!base.ShouldUpdateRepository(newAlert, stateAlert))
            {
                return false;
            }
            // One wait time covers every metric of this definition, including the host-level
            // alert.
            int minutes = CoreSettings.AvailabilityDownAlertWaitTime;
            if (minutes <= 0)
            {
                // do repository update for zero minutes wait time
                return true;
            }

            var now = DateTime.UtcNow;
            // Waits from the held alert's start, e.g. a 5 minute wait skips storing until 5
            // minutes have passed since the first failure.
            var diff = now - stateAlert.UTCStarted;
            var ret = diff.TotalMinutes >= minutes;
            if (!ret)
            {
                _logX.DebugFormat("Skipped repository update - key:[{0}] start:[{1}] now=[{2}] diff=[{3}] minutes", newAlert.Key,
                                  stateAlert.UTCStarted, now, diff.TotalMinutes);
            }
            return ret;
        }

        internal override object TranslateValue(double? value)
        {
            switch (_metric)
            {
                case AlertMetrics.InstanceDown:
                case AlertMetrics.InstanceUnableToMonitor:
                    // The value is read back as the availability enum that matches the metric; a
                    // missing value shows as Unknown.
                    if (value.HasValue)
                    {
                        return ((InstanceAvailability) (int) value).GetDescription();
                    }
                    return InstanceAvailability.Unknown.GetDescription();
                case AlertMetrics.InstanceUnableToMonitorHost:
                    if (value.HasValue)
                    {
                        return ((WmiAvailability)(int)value).GetDescription();
                    }
                    return WmiAvailability.Unknown.GetDescription();
                default:
                    return base.TranslateValue(value);
            }

        }
    }
}

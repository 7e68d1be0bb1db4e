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
    /// <summary>
    /// Raises when the monitoring login lacks sysadmin, meaning only part of the instance can be
    /// monitored.
    /// </summary>
    internal class InstancePartiallyMonitoredAlertDefinition : AlertDefinition
    {
        static Logger _logX = Logger.GetLogger("InstancePartiallyMonitoredAlertDefinition");

        /// <summary>
        ///   Process the alert definition
        /// </summary>
        /// <param name="instance">
        ///   instance we are checking
        /// </param>
        /// <param name = "sysadmin">sysadmin</param>
        internal void Process([NotNull] Instance instance, int sysadmin)
        {
            try
            {
                Severity severity = Evaluate(instance, sysadmin);
                if (!IsEnabled || severity == Severity.OK)
                {
                    Clear(instance);
                    return;
                }

                Raise(instance, severity, sysadmin);
            }
            catch
            {
                // parsing or something like that, fail silently for now
            }
        }


        /// <summary>
        ///   evaluate this metric value against our threshold and return appropriate severity
        /// </summary>
        /// <param name = "instance">instance</param>
        /// <param name = "sysadmin">sysadmin</param>
        /// <returns></returns>
        internal virtual Severity Evaluate(Instance instance, int sysadmin)
        {
            // Only exactly 1 counts as sysadmin; 0 or any other number is Critical.
            if (sysadmin == 1)
            {
                return Severity.OK;
            }

            return Severity.Critical;
        }


        /// <summary>
        ///   raise and obviously repository stuff for this alert
        /// </summary>
        /// <param name = "instance">instance we are evaluating</param>
        /// <param name = "severity">alert severity</param>
        /// <param name = "value">sysadmin</param>
        protected virtual void Raise([NotNull] Instance instance, Severity severity, double? value)
        {
            var key = new AlertKey(instance.ID);
            // The int sysadmin flag arrives here widened to a double.
            var alert = new Alert(key, _metric, severity)
                {
                    Value = value,
                    InstanceName = instance.Name,
                    JobType=JobType.InstanceAvailability
                };
            Raise(alert);
        }


        /// <summary>
        ///   clear and repository stuff for this alert
        /// </summary>
        /// <param name = "instance">instance we are evaluating</param>
        protected virtual void Clear([NotNull] Instance instance)
        {
            var key = new AlertKey(instance.ID);
            // Uses the fixed InstancePartiallyMonitored metric rather than _metric, so clearing
            // does not depend on which metric the definition was built with.
            bool cleared = AlertManager.Default.RemoveAlert(key, AlertMetrics.InstancePartiallyMonitored);
            if (cleared)
            {
                UpdateRepository(new Alert(key, AlertMetrics.InstancePartiallyMonitored, Severity.OK));
            }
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

        internal override object TranslateValue(double? value)
        {
            // A missing value is read as 0 and shows as "not sysadmin".
            int sysadmin = (int) value.GetValueOrDefault();
            switch (sysadmin)
            {
                case 0:
                    return "not sysadmin";
                case 1:
                    return "sysadmin";
                default:
                    return base.TranslateValue(value);
            }
        }
    }
}

using System;

using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services.Jobs;

using JetBrains.Annotations;

using TracerX;

namespace Melretro.SQLelements.Core.Alerts
{
    /// <summary>
    /// Disk space alert per volume; the key adds the volume ID with a "VOLUME" tag, so each volume
    /// of an instance holds its own alert.
    /// </summary>
    internal class InstanceVolumeAlertDefinition : BulkAlertDefinition
    {
        static Logger _logX = Logger.GetLogger("InstanceVolumeAlertDefinition");


        /// <summary>
        ///   Process the alert definition
        /// </summary>
        /// <param name = "instance">instance we are checking</param>
        /// <param name = "volume">volume</param>
        /// <param name="jobType">job type</param>
        internal void Process([NotNull] Instance instance, [NotNull] VolumeWithMountPoints volume, JobType jobType)
        {

            try
            {
                double pctfull;
                Severity severity = Evaluate(instance, volume, out pctfull);
                if (!IsEnabled || severity == Severity.OK)
                {
                    // Clearing goes by volume ID, so a volume that turns non-alertable or reports
                    // no capacity also clears its earlier alert.
                    Clear(instance, volume.ID);
                    return;
                }

                Raise(instance, severity, volume, pctfull, jobType);
            }
            catch
            {
                // parsing or something like that, fail silently for now
            }
        }


        /// <summary>
        ///   evaluate this metric value against our threshold and return appropriate severity
        /// </summary>
        /// <param name = "instance">instance being evaluated</param>
        /// <param name = "volume">volume</param>
        /// <param name = "pctfull">percentage full</param>
        /// <returns></returns>
        internal virtual Severity Evaluate([NotNull] Instance instance, [NotNull] VolumeWithMountPoints volume, out double pctfull)
        {
            if (!volume.IsAlertable)
            {
                pctfull = 0;
                return Severity.OK;
            }

            double capacity = volume.Capacity;
            double free = volume.FreeSpace;
            // Zero or negative capacity, or negative free space, is treated as no data and gives OK; a
            // completely full volume with free space 0 reads 100 percent full.
            if (capacity <= 0 || free < 0)
            {
                pctfull = 0;
                return Severity.OK;
            }
            // Example: capacity 200 and free 50 give (200 - 50) / 200 * 100 = 75 percent full.
            pctfull = (capacity - free) / capacity * 100.0;

            if (!_metadata.Enabled)
            {
                return Severity.OK;
            }
            AlertThreshold tp = _thresholds.GetThreshold(instance.ID);
            // Thresholds are maximums checked from Critical down, so with Critical 95 and Warning
            // 85 a volume at 90 percent is Warning.
            if (_metadata.IsCriticalSupported && pctfull >= tp.Critical)
            {
                return Severity.Critical;
            }
            if (_metadata.IsWarningSupported && pctfull >= tp.Warning)
            {
                return Severity.Warning;
            }
            if (_metadata.IsInformationalSupported && pctfull >= tp.Informational)
            {
                return Severity.Informational;
            }
            return Severity.OK;
        }

        /// <summary>
        ///   clear and repository stuff for this alert
        /// </summary>
        /// <param name = "instance">instance being evaluated</param>
        /// <param name="volume_id">volume index</param>
        protected virtual void Clear([NotNull] Instance instance, int volume_id)
        {
            var key = new AlertKey(instance.ID, volume_id, "VOLUME");
            bool cleared = AlertManager.Default.RemoveAlert(key, _metric);
            if (cleared)
            {
                UpdateRepository(new Alert(key, _metric, Severity.OK));
            }
        }

        /// <summary>
        ///   raise and obviously repository stuff for this alert
        /// </summary>
        /// <param name = "instance">instance</param>
        /// <param name = "severity">severity</param>
        /// <param name = "volume">volume</param>
        /// <param name = "pctfull">percentage full</param>
        /// <param name="jobType">job type</param>
        protected virtual void Raise([NotNull] Instance instance, Severity severity, [NotNull] Volume volume, double pctfull, JobType jobType)
        {
            var key = new AlertKey(instance.ID, volume.ID, "VOLUME");
            var alert = new Alert(key, _metric, severity)
            {
                Value = pctfull,
                InstanceName = instance.Name,
                ResourceName = volume.Name,
                JobType=jobType
            };
            Raise(alert);
        }

        protected override void UpdateRepository([NotNull] Alert alert)
        {
            try
            {
                // Volume alerts go to the resource alert store, not the instance alert store.
                alert.AlertId = RepositoryManager.p_InsertUpdateInstanceResourceAlert(alert);
            }
            catch (Exception ex)
            {
                _logX.Error("Error inserting/updating alert: ", ex.GetFullException());
            }
        }
    }
}

/*
 * Describes how alerts for one metric are built, formatted and raised. CreateAlertDefinition picks
 * a subclass from the metadata id and binds the metadata and message template to it. The
 * formatting methods fill that template's title, preview and knowledge-base strings with values
 * taken from an Alert. Raise merges an alert into the AlertManager cache, lets the subclass
 * persist it, and queues a notification only while the cached alert has none queued. Subclasses
 * change behaviour through the virtual hooks, not through Raise itself.
 */
using System;

using TracerX;

using Melretro.SQLelements.Common;

namespace Melretro.SQLelements.Core.Alerts
{
    abstract class AlertDefinition : ICloneable
    {
        private static Logger _logX = Logger.GetLogger("AlertDefinition");

        protected AlertMetrics _metric;
        protected AlertMetaData _metadata;
        protected AlertThresholdBase _thresholds;
        protected AlertTemplate _template;

        internal AlertMetrics Metric
        {
            get { return _metric; }
        }

        internal AlertMetaData MetaData
        {
            get { return _metadata; }
        }

        internal AlertTemplate Template
        {
            get { return _template; }
        }

        internal AlertThresholdBase Thresholds
        {
            get { return _thresholds; }
        }

        /// <summary>
        /// The metadata id is cast straight to AlertMetrics, and any id without a case here,
        /// including undefined ones, gets a BasicActionItemDefinition. The three instance-status
        /// metrics share one class, and the two configuration metrics differ only in the index
        /// passed to the constructor.
        /// </summary>
        public static AlertDefinition CreateAlertDefinition(AlertMetaData metadata)
        {
            AlertMetrics metric = (AlertMetrics)metadata.ID;

            AlertDefinition definition = null;
            switch (metric)
            {
                case AlertMetrics.DatabaseNeverBackupUp:
                    definition = new NeverBackedUpAlertDefinition();
                    break;

                case AlertMetrics.DatabaseStaleBackup:
                    definition = new StaleBackUpAlertDefinition();
                    break;

                case AlertMetrics.DatabaseCheckDBNever:
                    definition = new CheckDBNeverRunAlertDefinition();
                    break;

                case AlertMetrics.DatabaseCheckDBLongTime:
                    definition = new CheckDBLongTimeAgoAlertDefinition();
                    break;

                case AlertMetrics.DatabaseState:
                    definition = new DatabaseStatusAlertDefinition();
                    break;
                case AlertMetrics.TempdbFileSizeInconsistent:
                    definition = new TempdbFileSizeAlertDefinition();
                    break;
                case AlertMetrics.DatabaseAutoShrinkEnabled:
                    definition = new DatabaseAutoShrinkAlertDefinition();
                    break;
                case AlertMetrics.InstanceXpCmdShellEnabled:
                    definition = new InstanceConfigurationAlertDefinition(0);
                    break;
                case AlertMetrics.InstanceOptimizeAdhocEnabled:
                    definition = new InstanceConfigurationAlertDefinition(1);
                    break;
                case AlertMetrics.InstanceDown:
                    definition = new InstanceStatusAlertDefinition();
                    break;
                case AlertMetrics.InstanceUnableToMonitor:
                    definition = new InstanceStatusAlertDefinition();
                    break;
                case AlertMetrics.InstanceUnableToMonitorHost:
                    definition = new InstanceStatusAlertDefinition();
                    break;

                case AlertMetrics.InstancePartiallyMonitored:
                    definition = new InstancePartiallyMonitoredAlertDefinition();
                    break;
                case AlertMetrics.InstanceSlow:
                    definition = new InstanceAlertDefinition();                    
                    break;
                case AlertMetrics.VolumeGettingFull:
                    definition = new InstanceVolumeAlertDefinition();
                    break;
                case AlertMetrics.DatabaseDataGettingFull:
                    definition = new DatabaseDataCapacityAlertDefinition();
                    break;
                case AlertMetrics.DatabaseLogGettingFull:
                    definition = new DatabaseLogCapacityAlertDefinition();
                    break;
                default:
                    definition = new BasicActionItemDefinition();
                    break;
            }

            // These fields are assigned after construction, so subclass constructors cannot read
            // the metadata, metric or template.
            definition._metadata = metadata;
            definition._metric = metric;
            definition._template = metadata.Template;

            return definition;
        }

        protected virtual Logger GetLogger()
        {
            return _logX;
        }

        /// <summary>
        /// The order fixes the template placeholders: {0} translated value, {1} instance name, {2}
        /// database name, {3} resource name, {4} the key's resource type. Null names become empty
        /// strings.
        /// </summary>
        internal virtual object[] GetSubstitutionValues(Alert alert)
        {
            return new object[]  { 
                                    TranslateValue(alert.Value),
                                    alert.InstanceName ?? String.Empty,
                                    alert.DatabaseName ?? String.Empty,
                                    alert.ResourceName ?? String.Empty,
                                    alert.Key.ResourceType ?? String.Empty
                               };
        }

        /// <summary>
        /// A placeholder above {4} in the template makes String.Format throw FormatException.
        /// </summary>
        internal virtual string GetFormattedTitle(Alert alert)
        {
            return String.Format(Template.Title, GetSubstitutionValues(alert));
        }

        internal virtual string GetFormattedPreview(Alert alert)
        {
            return String.Format(Template.Preview, GetSubstitutionValues(alert));
        }

        internal virtual string GetFormattedKB(Alert alert)
        {
            return String.Format(Template.KnowledgeBase, GetSubstitutionValues(alert));
        }

        /// <summary>
        /// Rounds to a whole number with no decimals, and a null value prints as 0. For example,
        /// 87.6 becomes "88" and 12.4 becomes "12".
        /// </summary>
        internal virtual object TranslateValue(double? value)
        {
            return String.Format("{0:F0}", value ?? 0);
        }

        /// <summary>
        /// The first threshold creates the AlertThresholdBase container, and later ones are
        /// appended to it.
        /// </summary>
        internal void AddThreshold(AlertThreshold threshold)
        {
            if (_thresholds == null)
            {
                _thresholds = new AlertThresholdBase(threshold);
                return;
            }

            _thresholds.Add(threshold);
        }

        /// <summary>
        /// AddOrUpdateAlert returns the cached instance in stateAlert. For a new key or metric this
        /// is the new alert itself; otherwise it is the older cached alert, with severity and value
        /// merged in. The queued flag is set on that cached instance, so repeated raises of the
        /// same condition do not queue repeat notifications. When ShouldUpdateRepository declines,
        /// neither the repository nor notifications are touched, although the cache has already
        /// changed.
        /// </summary>
        protected void Raise(Alert alert)
        {
            Alert stateAlert;
            AlertManager.Default.AddOrUpdateAlert(alert.Key, alert, out stateAlert);

            if (!ShouldUpdateRepository(alert, stateAlert))
            {
                return;
            }

            UpdateRepository(alert);

            if (ShouldQueueNotifications(alert, stateAlert))
            {
                QueueNotification(alert);
                stateAlert.IsNotificationQueued = true;
            }
        }

        protected abstract void UpdateRepository(Alert alert);

        /// <summary>
        /// By default every raise is persisted. An override that returns false also skips
        /// notification.
        /// </summary>
        protected virtual bool ShouldUpdateRepository(Alert newAlert, Alert stateAlert)
        {
            return true;
        }

        /// <summary>
        /// Requires that the metadata marks the metric alertable and that the cached alert has no
        /// notification queued yet.
        /// </summary>
        protected virtual bool ShouldQueueNotifications(Alert newAlert, Alert stateAlert)
        {
            return IsAlertable(newAlert) && !stateAlert.IsNotificationQueued;
        }

        protected virtual bool IsEnabled
        {
            get
            {
                return _metadata.Enabled;
            }
        }

        protected virtual bool IsAlertable(Alert alert)
        {
            return _metadata.Alertable;
        }

        /// <summary>
        /// Hands the alert to the manager, which drops it unless email is configured.
        /// </summary>
        internal virtual void QueueNotification(Alert alert)
        {
            AlertManager.Default.QueueAlertNotification(this, alert);
        }

        /// <summary>
        /// MemberwiseClone is shallow, so the clone shares the metadata, template and threshold
        /// objects with the original.
        /// </summary>
        public virtual object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}

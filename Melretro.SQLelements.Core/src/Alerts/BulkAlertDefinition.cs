/*
 * Collects alerts raised during a run instead of queueing each one. QueueNotifications then passes
 * the whole list to the manager as one notification work item.
 */
using System.Collections.Generic;

using TracerX;

namespace Melretro.SQLelements.Core.Alerts
{
    abstract class BulkAlertDefinition : AlertDefinition
    {
        private List<Alert> alertQueue;

        internal override void QueueNotification(Alert alert)
        {
            if (alertQueue == null)
            {
                alertQueue = new List<Alert>();
            }
            alertQueue.Add(alert);
        }

        internal void QueueNotifications()
        {
            if ((alertQueue == null) || (alertQueue.Count == 0))
            {
                return;
            }
            AlertManager.Default.QueueAlertNotifications(this, alertQueue);
        }

        /// <summary>
        /// Each clone starts with no queue, so it does not share the collected alerts of the
        /// definition it was cloned from.
        /// </summary>
        public override object Clone()
        {
            BulkAlertDefinition cloned = (BulkAlertDefinition)base.Clone();
            cloned.alertQueue = null;
            return cloned;
        }
    }
}

/*
 * Holds one raised alert's live state: severity, measured value, the names used in messages,
 * timestamps, and flags for notification and clearing. Update merges a newer reading into this
 * instance, so the cached alert keeps its identity.
 */
using System;

using Melretro.SQLelements.Core.Services.Jobs;

namespace Melretro.SQLelements.Core.Alerts
{
    public class Alert : AlertBase
    {
        private Severity _severity;

        /// <summary>
        /// Both timestamps start from the same UtcNow reading, and Update changes neither of them.
        /// </summary>
        internal Alert(AlertKey key, AlertMetrics metric, Severity severity)
            : base(key, metric)
        {
            _severity = severity;
            UTCStarted = UTCUpdated = DateTime.UtcNow;
        }

        internal Severity Severity
        {
            get { return _severity; }
        }

        internal DateTime UTCStarted { get; set; }
        internal DateTime UTCUpdated { get; set; }

        internal double? Value { get; set; }        

        internal string InstanceName { get; set; }
        internal string DatabaseName { get; set; }
        internal string ResourceName { get; set; }

        internal bool IsNotificationQueued { get; set; }

        internal JobType JobType { get; set; }

        internal bool IsCleared { get; set; }

        /// <summary>
        /// Copies only severity and value from the newer alert and returns true if either one
        /// differed. Two null values count as equal.
        /// </summary>
        public bool Update(Alert alert)
        {
            bool updated = false;

            if (_severity != alert.Severity)
            {
                _severity = alert.Severity;
                updated = true;
            }

            if (Value != alert.Value)
            {
                Value = alert.Value;
                updated = true;
            }

            return updated;
        }
    }
}

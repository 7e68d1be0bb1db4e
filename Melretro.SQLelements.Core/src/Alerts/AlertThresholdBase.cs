using System.Collections.Generic;

using Melretro.SQLelements.Core.Repository;

namespace Melretro.SQLelements.Core.Alerts
{
    internal class AlertThresholdBase
    {
        private AlertThreshold _defaultThreshold;

        private List<AlertThreshold> _thresholds;

        /// <summary>
        /// Create a family of thresholds for this alert. 
        /// </summary>
        /// <param name="threshold">
        /// Default thresholds for this alert -- if the alert can't find a matching threshold for
        /// a particular database, instance, or Windows volume, it will use these numbers.
        /// </param>
        internal AlertThresholdBase(AlertThreshold threshold)
        {
            _defaultThreshold = threshold;
        }

        internal void Add(AlertThreshold threshold)
        {
            // The default is added at index 0 when the list is first created, so it always
            // precedes added thresholds.
            if (_thresholds == null)
            {
                _thresholds = new List<AlertThreshold>();
                _thresholds.Add(_defaultThreshold);
            }
            _thresholds.Add(threshold);
        }

        /// <summary>
        /// Every argument is ignored. The default is returned for any instance, database or
        /// resource, and the thresholds from Add are not consulted.
        /// </summary>
        internal AlertThreshold GetThreshold(int? instanceId, int? databaseId = null, int? resourceId = null, string resourceType = null)
        {
            // Return the default threshold:
            return _defaultThreshold;
        }
    }
}

/*
 * Pairs an alert's key with its metric and an optional repository id. Cached and cleared alerts
 * are matched on key plus metric.
 */
namespace Melretro.SQLelements.Core.Alerts
{
    public class AlertBase
    {
        private AlertKey _key;
        private AlertMetrics _metric;

        internal AlertBase(AlertKey key, AlertMetrics metric)
        {
            _key = key;
            _metric = metric;
        }

        internal AlertBase(AlertKey key, AlertMetrics metric, int id)
            : this(key, metric)
        {
            AlertId = id;
        }

        internal AlertKey Key
        {
            get { return _key; }
        }

        internal AlertMetrics Metric
        {
            get { return _metric; }
        }

        internal int AlertId { get; set; }
    }
}

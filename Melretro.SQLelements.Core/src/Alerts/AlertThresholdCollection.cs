/*
 * Serializable list of AlertThreshold values, exposed as a collection data contract.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLelements.Core.Alerts
{
    [CollectionDataContract]
    public class AlertThresholdCollection : List<AlertThreshold>
    {
        public AlertThresholdCollection() { }
    }
}

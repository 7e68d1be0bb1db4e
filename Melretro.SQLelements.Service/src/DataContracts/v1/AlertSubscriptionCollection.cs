/*
 * Named list of alert subscriptions for the collection data contract; the second constructor
 * copies the given sequence, and List throws on a null sequence.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [CollectionDataContract]
    public class AlertSubscriptionCollection : List<AlertSubscription>
    {
        public AlertSubscriptionCollection()
        {
        }

        public AlertSubscriptionCollection(IEnumerable<AlertSubscription> subscriptions)
            : base(subscriptions)
        {
        }
    }
}

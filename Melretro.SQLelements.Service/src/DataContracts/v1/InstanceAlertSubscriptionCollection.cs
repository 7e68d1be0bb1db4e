/*
 * Named list type so the serializer treats per-instance subscription entries as a collection
 * contract; it adds no members.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Melretro.SQLelements.Core.Alerts;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [CollectionDataContract]
    public class InstanceAlertSubscriptionCollection : List<InstanceAlertSubscription>
    {
    }
}

/*
 * One instance's opt-in flag; AlertSubscription maps each entry to one key and value of the core
 * per-instance dictionary.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [DataContract]
    public class InstanceAlertSubscription
    {
        [DataMember(Order = 1)]
        public int InstanceId { get; set; }

        [DataMember(Order = 2)]
        public bool OptIn { get; set; }
    }
}

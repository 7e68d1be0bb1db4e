/*
 * Wire form of a user's alert subscription, converted to and from the core UserAlertSubscription
 * through two explicit casts. Going out, the core per-instance opt-in dictionary becomes a list of
 * InstanceAlertSubscription entries. Coming in, that list is folded back into the dictionary.
 */
using System.Runtime.Serialization;
using Melretro.SQLelements.Core.Alerts;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [DataContract]
    public class AlertSubscription
    {
        public AlertSubscription()
        {
        }

        internal AlertSubscription(UserAlertSubscription core)
        {
            UserId = core.UserId;
            DefaultOptIn = core.GetOptIn();
            InstanceSubscriptions = new InstanceAlertSubscriptionCollection();
            foreach (var kv in core.InstanceOptIns)
            {
                InstanceSubscriptions.Add(new InstanceAlertSubscription
                    { InstanceId = kv.Key, OptIn = kv.Value });
            }
        }

        [DataMember(Order = 1)]
        public int UserId { get; set; }

        [DataMember(Order = 2)]
        public bool DefaultOptIn { get; set; }

        [DataMember(Order = 3)]
        public InstanceAlertSubscriptionCollection InstanceSubscriptions { get; set; }

        public static explicit operator AlertSubscription(UserAlertSubscription core)
        {
            return new AlertSubscription(core);
        }

        public static explicit operator UserAlertSubscription(AlertSubscription rest)
        {
            var core = new UserAlertSubscription(rest.UserId, rest.DefaultOptIn);
            // A missing list is accepted and yields a core subscription holding only the user ID
            // and default opt-in.
            if (rest.InstanceSubscriptions != null)
            {
                foreach (var s in rest.InstanceSubscriptions)
                {
                    // Indexer assignment rather than Add, so a repeated InstanceId overwrites
                    // instead of throwing: entries (5, true) then (5, false) leave instance 5
                    // mapped to false.
                    core.InstanceOptIns[s.InstanceId] = s.OptIn;
                }
            }
            return core;
        }
    }
}

using System.Collections.Generic;

namespace Melretro.SQLelements.Core.Alerts
{
    /// <summary>
    /// The users' alert subscriptions by user id.
    /// </summary>
    internal class UserAlertSubscriptionCollection : Dictionary<int, UserAlertSubscription>
    {
    }
}

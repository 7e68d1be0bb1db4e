using System.Collections.Generic;

namespace Melretro.SQLelements.Core.Alerts
{
    public class UserAlertSubscription
    {
        /// <summary>
        /// Creates an instance of UserAlertSubscription
        /// </summary>
        /// <param name="userId">User Id</param>
        public UserAlertSubscription(int userId, bool defaultOptIn)
        {
            this.UserId = userId;
            _defaultOptIn = defaultOptIn;
        }

        private bool _defaultOptIn;
        /// <summary>
        /// Id of user to who the subscription setting is saved
        /// </summary>
        public int UserId { get; private set; }

        Dictionary<int, bool> instanceOptIns;
        /// <summary>
        /// Indicates whether the user wants to subscribe
        /// to a particular instance
        /// </summary>
        /// <param name="instanceId">Instance Id (from Instances table)</param>
        /// <returns>The user's opt-in setting for the instance, or the default one</returns>
        public bool GetOptIn(int? instanceId = null)
        {
            if (!instanceId.HasValue)
                return _defaultOptIn;

            return InstanceOptIns.TryGetValue(instanceId.Value, out bool optIn) ? optIn : _defaultOptIn;
        }

        /// <summary>
        /// Collection of instance and corresponding opt-in setting
        /// </summary>
        public Dictionary<int, bool> InstanceOptIns
        {
            get
            {
                // The dictionary is created on first access, so this property never returns null.
                if (instanceOptIns == null)
                {
                    instanceOptIns = new Dictionary<int, bool>();
                }
                return instanceOptIns;
            }
        }
    }
}

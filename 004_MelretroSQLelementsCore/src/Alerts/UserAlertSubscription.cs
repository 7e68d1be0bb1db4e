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
        /// <returns>The user's default opt-in setting</returns>
        public bool GetOptIn(int? instanceId = null)
        {
            // Both branches return the default opt-in, so neither the instance id nor
            // InstanceOptIns affects the result.
            if (!instanceId.HasValue)
                return _defaultOptIn;

            return _defaultOptIn;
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

using System;
using System.Runtime.Serialization;

namespace Melretro.SQLelements.Core.CommonLayer
{
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class User : IExtensibleDataObject
    {
        [DataMember]
        public Int32 Id { get; set; }

        [DataMember]
        public String Name { get; set; }

        [DataMember]
        public Boolean IsActive { get; set; }

        private DateTime _utcRegistered;
        /// <summary>
        /// Registered time (UTC)
        /// </summary>
        [DataMember(IsRequired = false)]
        public DateTime UtcRegistered
        {
            get { return _utcRegistered; }
            // SpecifyKind only relabels the value as UTC and does not convert it, so a local time
            // keeps its clock reading but is then treated as UTC.
            set { _utcRegistered = DateTime.SpecifyKind(value, DateTimeKind.Utc); }
        }

        private DateTime? _utcDeleted;
        /// <summary>
        /// Deleted time (UTC)
        /// </summary>
        [DataMember(IsRequired = false)]
        public DateTime? UtcDeleted
        {
            get { return _utcDeleted; }
            set
            {
                // Null stays null, and any other value is relabelled as UTC in the same way as
                // UtcRegistered.
                if (value.HasValue)
                    _utcDeleted = DateTime.SpecifyKind(value.Value, DateTimeKind.Utc);
                else
                    _utcDeleted = null;
            }
        }

        [DataMember(IsRequired = false)]
        public String EmailAddress { get; set; }

        /// <summary>
        /// The repository's user type: "U" for a regular user, "A" or "M" for an administrator.
        /// CoreServices sends it with the user.
        /// </summary>
        [DataMember(IsRequired = false)]
        public String Type { get; set; }

        /// <summary>
        /// The stored (encrypted) password. It stays in CoreServices and is not sent to clients.
        /// </summary>
        public String Password { get; set; }

        /// <summary>
        /// Only Id and EmailAddress are carried over. A null user throws NullReferenceException.
        /// </summary>
        public static explicit operator CoreUserSettings(User user)
        {
            CoreUserSettings userSettings = new CoreUserSettings()
            {
                UserId = user.Id,
                EmailAddress = user.EmailAddress
            };

            return userSettings;
        }

#region IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData
        {
            get;
            set;
        }

#endregion
    }
}

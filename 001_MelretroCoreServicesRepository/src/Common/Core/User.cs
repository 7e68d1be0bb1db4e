using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.CoreServices.Common.Core
{
    /// <summary>
    /// A CoreServices user. Contract name, namespace and members match the client's User, which
    /// also reads it from a ChangeNotification.
    /// </summary>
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
            set { _utcDeleted = value.HasValue ? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc) : (DateTime?)null; }
        }

        [DataMember(IsRequired = false)]
        public String EmailAddress { get; set; }

        /// <summary>
        /// The repository's user type: "U" for a regular user, "A" or "M" for an administrator.
        /// </summary>
        [DataMember(IsRequired = false)]
        public String Type { get; set; }

        /// <summary>
        /// The stored (encrypted) password. It stays in the service and is not sent to clients.
        /// </summary>
        public String Password { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }

    [CollectionDataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class Users : List<User>
    {
    }

    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class CreateUser
    {
        [DataMember(Order = 1, IsRequired = true)]
        public String Name { get; set; }

        [DataMember(Order = 2)]
        public String Type { get; set; }

        [DataMember(Order = 3)]
        public String Email { get; set; }
    }
}

using System;
using System.Runtime.Serialization;

namespace Melretro.CoreServices.Common.Core
{
    /// <summary>
    /// Tells the registered applications that a shared resource (ResourceType "U": a user) has
    /// changed. ChangedObject travels with a type hint, so User is listed as known.
    /// </summary>
    [DataContract(Name = "ChangeNotification", Namespace = "http://schemas.melretro.com/commonlayer")]
    [KnownType(typeof(User))]
    public class ChangeNotification : IExtensibleDataObject
    {
        [DataMember(Order = 1)]
        public Int32 ResourceId { get; set; }

        [DataMember(Order = 2)]
        public String ResourceType { get; set; }

        [DataMember(Order = 3)]
        public ChangeType ChangeType { get; set; }

        [DataMember(Order = 4)]
        public Object ChangedObject { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// The receiving applications read this as their ChangeType (Add = 0, Update = 1,
    /// Delete = 2), so the values are those of Update and Delete: an upsert carries the whole
    /// changed object for the receiver to store.
    /// </summary>
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer", Name = "ChangeType")]
    public enum ChangeType
    {
        [EnumMember]
        Upsert = 1,

        [EnumMember]
        Deleted = 2
    }
}

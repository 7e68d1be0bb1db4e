/*
 * Describes one change to a resource by its id, type name and ChangeType, and carries the changed
 * object itself.
 */
using System;
using System.Runtime.Serialization;

namespace Melretro.SQLelements.Core.CommonLayer
{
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

        /// <summary>
        /// Declared as Object, so the runtime type of the value must be a known type to serialize;
        /// User is declared known above.
        /// </summary>
        [DataMember(Order = 4)]
        public Object ChangedObject { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }
}

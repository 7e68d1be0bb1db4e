/*
 * Describes one claim as a type, resource and right triple, serialized in that order, with
 * ExtensionData keeping members this class does not define.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLelements.Service.Security
{
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class UserApplicationClaim : IExtensibleDataObject
    {
        [DataMember(Order = 1)]
        public string ClaimType { get; set; }

        [DataMember(Order = 2)]
        public string Resource { get; set; }

        [DataMember(Order = 3)]
        public string Right { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }
}

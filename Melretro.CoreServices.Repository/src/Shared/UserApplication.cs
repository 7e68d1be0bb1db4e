/*
 * Carries one application's ID and its claim list as an ordered data contract; ExtensionData keeps
 * unknown members across a serialize round trip.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLelements.Service.Security
{
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class UserApplication : IExtensibleDataObject
    {
        [DataMember(Order = 1)]
        public int ApplicationId { get; set; }

        [DataMember(Order = 2)]
        public UserApplicationClaims Claims { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }

        public UserApplication()
        {
            // Starts with an empty claim list so code-built objects can add claims at once.
            Claims = new UserApplicationClaims();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.CoreServices.Common.Core
{
    /// <summary>
    /// The claims of a user in one application. Contract names and members match the
    /// SQLelements service's, which checks the signature over the same serialized claims.
    /// </summary>
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class UserApplication : IExtensibleDataObject
    {
        public UserApplication()
        {
            Claims = new UserApplicationClaims();
        }

        [DataMember(Order = 1)]
        public int ApplicationId { get; set; }

        [DataMember(Order = 2)]
        public UserApplicationClaims Claims { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }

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

    /// <summary>
    /// The Name and ItemName values are part of the signed JSON, so changing them breaks existing
    /// signatures.
    /// </summary>
    [CollectionDataContract(Name = "Claims", ItemName = "Claim", Namespace = "http://schemas.melretro.com/commonlayer")]
    public class UserApplicationClaims : List<UserApplicationClaim>
    {
    }

    [CollectionDataContract(Name = "UserApplications", ItemName = "UserApplication", Namespace = "http://schemas.melretro.com/commonlayer")]
    public class UserApplications : List<UserApplication>
    {
    }
}

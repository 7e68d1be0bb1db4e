/*
 * A claim list serialized as a Claims element with one Claim element per item; the second
 * constructor copies an existing sequence.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLelements.Service.Security
{
    [CollectionDataContract(Name = "Claims", ItemName = "Claim", Namespace = "http://schemas.melretro.com/commonlayer")]
    public class UserApplicationClaims : List<UserApplicationClaim>
    {
        public UserApplicationClaims() { }
        public UserApplicationClaims(IEnumerable<UserApplicationClaim> claims) : base(claims) { }
    }
}

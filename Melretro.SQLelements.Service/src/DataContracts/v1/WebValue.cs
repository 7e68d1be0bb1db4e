using System.Runtime.Serialization;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    /// <summary>
    /// One distinct value of an instance property (a name, owner, location or version).
    /// </summary>
    [DataContract]
    public class WebValue
    {
        [DataMember]
        public string Value { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.CoreServices.Common.Core
{
    /// <summary>
    /// The client sends its items as SetApplicationInstanceManaged or SetApplicationInstanceIgnored
    /// with a "__type" hint naming that contract; the KnownType entries let the serializer resolve
    /// the hint to these classes.
    /// </summary>
    [CollectionDataContract(Name = "SetApplicationInstanceRequests", ItemName = "SetApplicationInstanceRequest", Namespace = "http://schemas.melretro.com/commonlayer")]
    [KnownType(typeof(SetApplicationInstanceIgnored))]
    [KnownType(typeof(SetApplicationInstanceManaged))]
    public class SetApplicationInstanceRequests : List<SetApplicationInstanceRequest>
    {
    }

    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class SetApplicationInstanceRequest
    {
        [DataMember(Order = 2)]
        public Int32 InstanceId { get; set; }
    }

    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class SetApplicationInstanceIgnored : SetApplicationInstanceRequest
    {
        [DataMember(Order = 3)]
        public Boolean IsIgnored { get; set; }
    }

    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class SetApplicationInstanceManaged : SetApplicationInstanceRequest
    {
        [DataMember(Order = 3)]
        public Boolean IsManaged { get; set; }
    }
}

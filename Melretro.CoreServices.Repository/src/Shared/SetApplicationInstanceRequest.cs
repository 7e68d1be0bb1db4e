/*
 * Defines a list of per-instance requests whose items are the base request or one of two subtypes,
 * each adding one flag: whether the instance is ignored, or whether it is managed. The KnownType
 * attributes on the list let the serializer write and read either subtype in place of the base
 * item type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace Melretro.SQLelements.Core.CommonLayer
{
    [CollectionDataContract(Name = "SetApplicationInstanceRequests", ItemName = "SetApplicationInstanceRequest")]
    [KnownType(typeof(SetApplicationInstanceIgnored))]
    [KnownType(typeof(SetApplicationInstanceManaged))]
    public class SetApplicationInstanceRequests : List<SetApplicationInstanceRequest>
    {
        public SetApplicationInstanceRequests()
            : base()
        {
        }

        public SetApplicationInstanceRequests(IEnumerable<SetApplicationInstanceRequest> setappinstance)
            : base(setappinstance)
        {
        }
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
        /// <summary>
        /// Order 3 puts the flag after InstanceId, the same slot IsIgnored takes in the sibling
        /// type.
        /// </summary>
        [DataMember(Order = 3)]
        public Boolean IsManaged { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.CoreServices.Common.Core
{
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class CreateInstanceResult
    {
        /// <summary>
        /// What the repository did (None, Inserted or Updated), or the error message.
        /// </summary>
        [DataMember]
        public String Action { get; set; }

        /// <summary>
        /// The stored instance; the client reads its Id and Name. Null when creation failed.
        /// </summary>
        [DataMember]
        public Instance Instance { get; set; }
    }

    /// <summary>
    /// Same wire names as CreateInstances, as in the client's contract.
    /// </summary>
    [CollectionDataContract(Name = "CreateInstances", ItemName = "CreateInstance", Namespace = "http://schemas.melretro.com/commonlayer")]
    public class CreateInstanceResults : List<CreateInstanceResult>
    {
    }

    [CollectionDataContract(Name = "CreateInstances", ItemName = "CreateInstance", Namespace = "http://schemas.melretro.com/commonlayer")]
    public class CreateInstances : List<CreateInstance>
    {
    }

    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class CreateInstance
    {
        [DataMember(IsRequired = true, Order = 1)]
        public String Name { get; set; }

        [DataMember(Order = 2)]
        public Int32 Rank { get; set; }

        [DataMember(IsRequired = true, Order = 3)]
        public DateTime UtcFirstSeen { get; set; }

        [DataMember(Order = 4)]
        public String Owner { get; set; }

        [DataMember(Order = 5)]
        public String Location { get; set; }

        [DataMember(Order = 6)]
        public String Comments { get; set; }
    }
}

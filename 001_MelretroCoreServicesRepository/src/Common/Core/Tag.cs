using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.CoreServices.Common.Core
{
    [CollectionDataContract(Name = "WeightedTags", ItemName = "WeightedTag", Namespace = "http://schemas.melretro.com/commonlayer")]
    public class WeightedTags : List<WeightedTag>
    {
    }

    /// <summary>
    /// A tag with the number of instances that carry it.
    /// </summary>
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class WeightedTag : IExtensibleDataObject
    {
        [DataMember(Order = 1)]
        public String Name { get; set; }

        [DataMember(Order = 2)]
        public Int32 Weight { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// This serializes as a Tags element holding Tag items.
    /// </summary>
    [CollectionDataContract(Name = "Tags", ItemName = "Tag", Namespace = "http://schemas.melretro.com/commonlayer")]
    public class Tags : List<Tag>
    {
    }

    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class Tag : IExtensibleDataObject
    {
        [DataMember(Order = 1)]
        public String Name { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.CoreServices.Common.Core
{
    /// <summary>
    /// Selects the instances of an application by tag: the listed tags, else the Top most used
    /// tags, and with IncludeUntagged also the instances without a tag.
    /// </summary>
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class GetTagMembers : IExtensibleDataObject
    {
        [DataMember(Order = 1)]
        public List<String> Tags { get; set; }

        [DataMember(Order = 2)]
        public int Top { get; set; }

        [DataMember(Order = 3)]
        public bool IncludeUntagged { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }

    [CollectionDataContract(Name = "TagMembersList", ItemName = "TagMembers", Namespace = "http://schemas.melretro.com/commonlayer")]
    public class TagMembersList : List<TagMembers>
    {
    }

    /// <summary>
    /// The Ids of the instances that carry one tag; Name is empty for the untagged ones.
    /// </summary>
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class TagMembers
    {
        [DataMember(Order = 1)]
        public String Name { get; set; }

        [DataMember(Order = 2)]
        public IntIds Instances { get; set; }
    }

    /// <summary>
    /// This serializes as an Ids element holding Id items.
    /// </summary>
    [CollectionDataContract(Name = "Ids", ItemName = "Id", Namespace = "http://schemas.melretro.com/commonlayer")]
    public class IntIds : List<Int32>
    {
    }
}

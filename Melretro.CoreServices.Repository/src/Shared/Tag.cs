/*
 * Defines tags as either a bare name or a name with an integer weight, each with a list type whose
 * collection contract names the list and its items. Both item types keep incoming members this
 * contract does not define in ExtensionData, so they survive being read and written back out.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLelements.Core.CommonLayer
{
    [CollectionDataContract(Name = "WeightedTags", ItemName = "WeightedTag")]
    public class WeightedTags : List<WeightedTag>
    {
        public WeightedTags()
            : base()
        {
        }

        public WeightedTags(IEnumerable<WeightedTag> tags)
            : base(tags)
        {
        }
    }

    [DataContract]
    public class WeightedTag : IExtensibleDataObject
    {
        [DataMember(Order = 1)]
        public String Name { get; set; }

        [DataMember(Order = 2)]
        public Int32 Weight { get; set; }

        // IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData
        {
            get;
            set;
        }
    }

    [CollectionDataContract(Name = "Tags", ItemName = "Tag")]
    public class Tags : List<Tag>
    {
        public Tags()
            : base()
        {
        }

        public Tags(IEnumerable<Tag> tags)
            : base(tags)
        {
        }
    }

    [DataContract]
    public class Tag : IExtensibleDataObject
    {
        [DataMember(Order = 1)]
        public String Name { get; set; }

        // IExtensibleDataObject Members

        public ExtensionDataObject ExtensionData
        {
            get;
            set;
        }

        /// <summary>
        /// Lets a Tag print as its name; this returns null when Name was never set.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}

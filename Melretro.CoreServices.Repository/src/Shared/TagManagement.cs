/*
 * Defines a query for tag members and the shape of its answer: a request holds a tag list, a Top
 * number and an untagged flag, and the answer lists tag names, each with integer instance ids. The
 * request's getters resolve conflicts among its settings, so the serialized values are the
 * resolved ones.
 */
using System;
using System.Collections.Generic;

using System.Runtime.Serialization;

namespace Melretro.SQLelements.Core.CommonLayer
{
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class GetTagMembers : IExtensibleDataObject
    {
        [DataMember(Order = 1)]
        public List<String> Tags
        {
            get { return tags; }
            set { tags = value; }
        }

        [DataMember(Order = 2)]
        public int Top
        {
            // A non-empty tag list wins, so with Tags {"a"} and Top set to 5 this reads 0; with
            // Tags null it reads 5.
            get
            {
                if (tags != null && tags.Count > 0)
                    return 0;
                else
                    return top;
            }
            set { top = value; }
        }

        [DataMember(Order = 3)]
        public bool IncludeUntagged
        {
            get
            {
                // Reads the stored flag only when Top is 0 and there are no tags, so Top 5 or any
                // tag makes it read false.
                if (Top == 0 && (tags == null || tags.Count == 0))
                    return includeUntagged;
                else
                    return false;

            }
            set { includeUntagged = value; }
        }

        // Private Members
        private bool includeUntagged = false;
        /// <summary>
        /// These initializers equal the CLR defaults, so an instance the serializer builds without
        /// running them starts the same.
        /// </summary>
        private int top = 0;
        private List<string> tags = null;

        // IExtensibleDataObject Members
        public ExtensionDataObject ExtensionData
        {
            get;
            set;
        }
    }

    [CollectionDataContract(Name = "TagMembersList", ItemName = "TagMembers", Namespace = "http://schemas.melretro.com/commonlayer")]
    public class TagMembersList : List<TagMembers>
    {
        public TagMembersList()
            : base()
        {
        }

        public TagMembersList(IEnumerable<TagMembers> list)
            : base(list)
        {
        }
    }

    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class TagMembers
    {
        [DataMember(Order = 1)]
        public String Name { get; set; }

        [DataMember(Order = 2)]
        public IntIds Instances { get; set; }
    }

    [CollectionDataContract(Name = "Ids", ItemName = "Id", Namespace = "http://schemas.melretro.com/commonlayer")]
    public class IntIds : List<Int32>
    {
        public IntIds()
        { }

        public IntIds(IEnumerable<Int32> ids)
            : base(ids)
        { }
    }
}

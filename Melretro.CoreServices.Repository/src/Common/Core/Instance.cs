using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.CoreServices.Common.Core
{
    /// <summary>
    /// A list of instances. Tag selections fill it with SelectedInstance items, so that type is
    /// known to the serializer. The client reads it as a list of its CommonInstance (Id, Name).
    /// </summary>
    [CollectionDataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    [KnownType(typeof(SelectedInstance))]
    public class Instances : List<Instance>
    {
        public Instances()
        {
        }

        public Instances(IEnumerable<Instance> instances)
            : base(instances)
        {
        }
    }

    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class Instance
    {
        public Instance()
        {
            ApplicationInstances = new ApplicationInstances();
        }

        [DataMember(Order = 1)]
        public Int32 Id { get; set; }

        [DataMember(Order = 2)]
        public String Name { get; set; }

        [DataMember(Order = 3)]
        public Int32 Rank { get; set; }

        [DataMember(Order = 4)]
        public DateTime UtcFirstSeen { get; set; }

        [DataMember(Order = 5)]
        public DateTime UtcLastSeen { get; set; }

        [DataMember(Order = 6)]
        public String Owner { get; set; }

        [DataMember(Order = 7)]
        public String Location { get; set; }

        [DataMember(Order = 8)]
        public String Comments { get; set; }

        /// <summary>
        /// The applications this instance belongs to, with its state in each.
        /// </summary>
        [DataMember(Order = 9)]
        public ApplicationInstances ApplicationInstances { get; set; }
    }

    /// <summary>
    /// An instance as a tag selection returns it: Selected tells whether it carries the tag.
    /// </summary>
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class SelectedInstance : Instance
    {
        [DataMember(Order = 10)]
        public Boolean Selected { get; set; }
    }

    [CollectionDataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class ApplicationInstances : List<ApplicationInstance>
    {
    }

    /// <summary>
    /// The state of one instance in one application.
    /// </summary>
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class ApplicationInstance
    {
        [DataMember(Order = 1)]
        public Int32 ApplicationId { get; set; }

        [DataMember(Order = 2)]
        public Int32 InstanceId { get; set; }

        [DataMember(Order = 3)]
        public Boolean IsManaged { get; set; }

        [DataMember(Order = 4)]
        public Boolean IsIgnored { get; set; }

        /// <summary>
        /// Null when the repository holds no registration time.
        /// </summary>
        [DataMember(Order = 5)]
        public DateTime? UtcRegistered { get; set; }
    }

    /// <summary>
    /// The instances a tag is set on, by Id, by name or both.
    /// </summary>
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class SetInstances
    {
        [DataMember(Order = 1)]
        public IntIds Ids { get; set; }

        [DataMember(Order = 2)]
        public List<String> Names { get; set; }
    }

    /// <summary>
    /// The request of the instance update, which the repository does not carry out yet.
    /// </summary>
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class UpdateInstance
    {
    }
}

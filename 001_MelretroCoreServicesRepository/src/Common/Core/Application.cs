using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.CoreServices.Common.Core
{
    /// <summary>
    /// An application registered with CoreServices. The members match the client's Application,
    /// so a SQLelements service reads this contract with its own class.
    /// </summary>
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class Application
    {
        [DataMember]
        public Int32 Id { set; get; }

        [DataMember]
        public String Name { set; get; }

        [DataMember]
        public String Abbreviation { set; get; }

        [DataMember]
        public String Version { set; get; }

        [DataMember]
        public String ServiceBaseUrl { set; get; }

        [DataMember]
        public Boolean IsActive { set; get; }

        [DataMember]
        public DateTime UtcRegistered { set; get; }

        /// <summary>
        /// Null means no deletion time is set.
        /// </summary>
        [DataMember]
        public DateTime? UtcDeleted { set; get; }

        /// <summary>
        /// The user the application's service acts as. It is not sent to clients.
        /// </summary>
        public User ServiceUser { set; get; }
    }

    [CollectionDataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class Applications : List<Application>
    {
    }

    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class CreateApplication
    {
        /// <summary>
        /// Name, Abbreviation and ServiceBaseUrl are required, as in the client's contract.
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        public String Name { set; get; }

        [DataMember(Order = 2, IsRequired = true)]
        public String Abbreviation { set; get; }

        [DataMember(Order = 3)]
        public String Version { set; get; }

        [DataMember(Order = 4, IsRequired = true)]
        public String ServiceBaseUrl { set; get; }
    }

    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class UpdateApplication
    {
        [DataMember(Order = 1)]
        public String Name { set; get; }

        [DataMember(Order = 2)]
        public String Abbreviation { set; get; }

        [DataMember(Order = 3)]
        public String Version { set; get; }

        [DataMember(Order = 4)]
        public String ServiceBaseUrl { set; get; }
    }
}

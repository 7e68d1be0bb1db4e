/*
 * Data contracts for roles in the commonlayer namespace. Role carries only a name, and
 * ApplicationRole adds the owning application, the role Id and a description. Roles is typed as a
 * list of Role but may hold ApplicationRole items. CreateApplicationRole and UpdateApplicationRole
 * are the request bodies for adding and changing a role.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.CoreServices.Common.Core
{
    /// <summary>
    /// A list of roles. The repository fills it with ApplicationRole items, so that type is known
    /// to the serializer.
    /// </summary>
    [CollectionDataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    [KnownType(typeof(ApplicationRole))]
    public class Roles : List<Role>
    {
    }

    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class Role
    {
        [DataMember(Order = 1)]
        public String Name { get; set; }
    }

    /// <summary>
    /// Its Order values continue after Role's Name (1), so the derived members serialize after it.
    /// </summary>
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class ApplicationRole : Role
    {
        [DataMember(Order = 2)]
        public Int32 ApplicationId { get; set; }

        [DataMember(Order = 3)]
        public Int32 RoleId { get; set; }

        [DataMember(Order = 4)]
        public String Description { get; set; }
    }

    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class CreateApplicationRole
    {
        /// <summary>
        /// IsRequired makes deserialization fail when a create request omits the name, whereas both
        /// update members are optional.
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        public String Name { get; set; }

        [DataMember(Order = 2)]
        public String Description { get; set; }
    }

    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class UpdateApplicationRole
    {
        [DataMember(Order = 1)]
        public String Name { get; set; }

        [DataMember(Order = 2)]
        public String Description { get; set; }
    }
}

/*
 * Declares the wire types for a list of users and for a user-creation request, both in the
 * commonlayer namespace.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.CoreServices.Common.Core
{
    [CollectionDataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class Users : List<User>
    {
    }

    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class CreateUser
    {
        /// <summary>
        /// IsRequired makes deserialization fail when a request leaves Name out.
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        public String Name { get; set; }

        [DataMember(Order = 2)]
        public String Type { get; set; }

        [DataMember(Order = 3)]
        public String Email { get; set; }
    }
}

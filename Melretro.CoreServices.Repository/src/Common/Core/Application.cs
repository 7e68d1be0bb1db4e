/*
 * Describes an application update as a data contract of four strings, none marked required,
 * serialized in the commonlayer namespace.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.CoreServices.Common.Core
{
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class UpdateApplication
    {
        [DataMember(Order = 1)]
        public String Name { set; get; }

        [DataMember(Order = 2)]
        public String Abbreviation { set; get; }

        [DataMember(Order = 3)]
        public String Version { set; get; }

        /// <summary>
        /// Order fixes each member's position in the serialized contract.
        /// </summary>
        [DataMember(Order = 4)]
        public String ServiceBaseUrl { set; get; }
    }
}

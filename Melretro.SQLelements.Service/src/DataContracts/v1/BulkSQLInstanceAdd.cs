/*
 * Request pairing a list of instance names with a single SQLInstanceAdd template object, not one
 * per name.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [DataContract]
    public class BulkSQLInstanceAdd
    {
        [DataMember]
        public List<string> InstanceNames { get; set; }

        [DataMember]
        public SQLInstanceAdd InstanceTemplate { get; set; }
    }
}

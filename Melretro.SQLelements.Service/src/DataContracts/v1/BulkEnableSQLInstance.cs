/*
 * Request body naming several instances by string and carrying one Enable flag shared by every
 * listed name.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [DataContract]
    public class BulkEnableSQLInstance
    {
        [DataMember]
        public List<string> InstanceNames { get; set; }

        [DataMember]
        public bool Enable { get; set; }

    }
}

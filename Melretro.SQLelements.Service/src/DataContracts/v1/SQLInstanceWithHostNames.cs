/*
 * Extends SQLInstance with the names and IDs of an active and a passive server, copied from a core
 * InstanceWithHostNames after the base copies the shared instance fields.
 */
using System.Runtime.Serialization;
using Melretro.SQLelements.Core.Repository.Data;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [DataContract]
    public class SQLInstanceWithHostNames : SQLInstance
    {
        public SQLInstanceWithHostNames()
        {
        }

        internal SQLInstanceWithHostNames(InstanceWithHostNames i)
            : base(i)
        {
            // The base constructor has already run with the same argument; on null the four server
            // members keep their defaults, null names and zero IDs.
            if (i == null) return;

            ActiveServerName = i.ActiveServerName;
            ActiveServerID = i.ActiveServerID;
            PassiveServerName = i.PassiveServerName;
            PassiveServerID = i.PassiveServerID;
        }

        [DataMember]
        public string ActiveServerName { get; set; }

        [DataMember]
        public int ActiveServerID { get; set; }

        [DataMember]
        public string PassiveServerName { get; set; }

        [DataMember]
        public int PassiveServerID { get; set; }
    }
}

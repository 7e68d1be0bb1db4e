/*
 * Request naming an instance by its current ID, held as a string, plus the new name; nullable
 * SkipValidation keeps an absent value distinct from false.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [DataContract]
    public class RenameSQLInstance
    {
        [DataMember]
        public string CurrentInstanceID { get; set; }

        [DataMember]
        public string NewInstanceName { get; set; }

        [DataMember]
        public bool? SkipValidation { get; set; }
    }
}

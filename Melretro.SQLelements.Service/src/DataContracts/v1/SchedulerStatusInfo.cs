/*
 * Reports scheduler state as three strings; with no Order set, the members serialize in
 * alphabetical name order.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [DataContract]
    public class SchedulerStatusInfo
    {
        [DataMember()]
        public string Status { get; set; }

        [DataMember()]
        public string LastErrorMessage { get; set; }

        [DataMember()]
        public string RepositoryConnectionStatus { get; set; }
    }
}

/*
 * Serializable result that pairs a collection of instance aggregates with a separate total entry
 * count, which nothing here ties to the collection's length.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [DataContract]
    public class AggregateFilteredInstancesResult
    {
        [DataMember]
        public WebInstanceAggregateCollection Aggregates { get; set; }

        [DataMember]
        public int TotalNumberOfEntries { get; set; }        
    }
}

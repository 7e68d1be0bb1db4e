/*
 * Request body whose only serialized member is a list of instance names.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [DataContract]
	public class BulkSQLInstanceRemove
	{
		[DataMember]
		public List<string> InstanceNames { get; set; }        
    }
}

/*
 * Defines the input for creating instances, a list of named entries with first-seen time, rank,
 * owner, location and comments, and a result list pairing an Action string with the resulting
 * CommonInstance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLelements.Core.CommonLayer
{
	[DataContract]
	public class CreateInstanceResult
	{
    	// Properties

    	[DataMember]
    	public String Action { get; set; }

    	[DataMember]
    	public CommonInstance Instance { get; set; }
	}

	[CollectionDataContract(Name = "CreateInstances", ItemName = "CreateInstance")]
	public class CreateInstanceResults : List<CreateInstanceResult>
	{ }

	[CollectionDataContract(Name = "CreateInstances", ItemName = "CreateInstance")]
	public class CreateInstances : List<CreateInstance>
	{
		public CreateInstances()
			: base()
		{
		}

		public CreateInstances(IEnumerable<CreateInstance> instances)
			: base(instances)
		{
		}
	}


	[DataContract]
	public class CreateInstance
	{
		[DataMember(IsRequired = true, Order = 1)]
		public String Name { get; set; }

		/// <summary>
		/// Required, with Order 3: on the wire it follows Rank (Order 2) rather than Name as
		/// declared, and input lacking it fails to deserialize.
		/// </summary>
		[DataMember(IsRequired = true, Order = 3)]
		public DateTime UtcFirstSeen { get; set; }

		[DataMember(Order = 2)]
		public Int32 Rank { get; set; }

		[DataMember(Order = 4)]
		public String Owner { get; set; }

		[DataMember(Order = 5)]
		public String Location { get; set; }

		[DataMember(Order = 6)]
		public String Comments { get; set; }
	}
}

/*
 * A list of integer IDs exposed as a data contract collection, which can be built empty or from
 * any sequence of ints.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

using Melretro.SQLelements.Common.Extensions;


namespace Melretro.SQLelements.Service.DataContracts.v1
{
	// -----------
	// IdCollection
	// -----------
	[CollectionDataContract]
	public class IdCollection : List<int>
	{
		public IdCollection()
		{ }

		public IdCollection(IEnumerable<int> i)
			: base(i)
		{ }
	}
}

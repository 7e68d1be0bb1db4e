using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Melretro.SQLelements.Common.Extensions;


namespace Melretro.SQLelements.Service.DataContracts.v1
{
	/// <summary>Collection object for Web Values.</summary>
	[CollectionDataContract]  	
	public class WebValueCollection : List<WebValue>
	{
		public WebValueCollection()
		{ }

		public WebValueCollection(IEnumerable<WebValue> i)
			: base(i)
		{ }


		/// <summary>
		/// Adds a web value entry with String.Empty as its value.
		/// </summary>
		public void AddEmptyEntry()
		{
			if (Exists(v => string.IsNullOrEmpty(v.Value)))
				return;

			Add(new WebValue() { Value = string.Empty });
		}
	}

}

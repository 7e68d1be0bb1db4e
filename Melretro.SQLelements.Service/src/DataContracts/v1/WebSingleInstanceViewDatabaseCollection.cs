/*
 * A serializable list that wraps each core single-instance-view database in a
 * WebSingleInstanceViewDatabase, building one wrapper per input element.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

using Melretro.SQLelements.Core;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Common.Extensions;


namespace Melretro.SQLelements.Service.DataContracts.v1
{
    // ----------
    // Collection
    // ----------
    [CollectionDataContract]
    public class WebSingleInstanceViewDatabaseCollection : List<WebSingleInstanceViewDatabase>
    {
        public WebSingleInstanceViewDatabaseCollection()
        { }

        internal WebSingleInstanceViewDatabaseCollection(IEnumerable<SingleInstanceViewDatabase> c)
        {
            // Only a null sequence is checked here. An empty sequence simply adds nothing, and any
            // null elements are passed on to the element constructor.
            if (c == null)
                return;

            foreach (SingleInstanceViewDatabase d in c)
                this.Add(new WebSingleInstanceViewDatabase(d));
        }
    }
}

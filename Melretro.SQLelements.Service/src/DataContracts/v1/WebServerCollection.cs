/*
 * Wire list of servers, each core Server wrapped in a WebServer in source order.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Core.Repository.Data;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [CollectionDataContract]
    public class WebServerCollection : List<WebServer>
    {
        public WebServerCollection()
        {
        }

        internal WebServerCollection(IEnumerable<Server> c)
        {
            // Input that IsNullOrEmpty reports as null or empty leaves the list empty, so callers
            // receive an empty collection rather than an exception.
            if (c.IsNullOrEmpty()) return;

            foreach (var s in c)
                Add(new WebServer(s));
        }
    }
}

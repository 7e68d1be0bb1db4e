/*
 * Serializable list of SQLInstanceHost items, each built from one InstanceHost of a repository
 * collection, in the same order.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Melretro.SQLelements.Core.Repository.Data;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    /// <summary>
    /// Collection of Hosts to be returned by REST
    /// </summary>
    [CollectionDataContract]
    public class SQLInstanceHostCollection : List<SQLInstanceHost>
    {
        public SQLInstanceHostCollection()
        { }

        internal SQLInstanceHostCollection(InstanceHostCollection c)
        {
            // With no source collection, the list is simply left empty.
            if (c == null)
                return;
            foreach (InstanceHost host in c)
            {
                Add(new SQLInstanceHost(host));
            }
        }
    }
}

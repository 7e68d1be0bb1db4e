/*
 * A serializable list of SQLInstanceConnectionStatus results that adds nothing to List beyond its
 * collection data contract.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Melretro.SQLelements.Core.Repository.Data;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [CollectionDataContract]
    public class SQLInstanceConnectionStatusCollection : List<SQLInstanceConnectionStatus>
    {
        public SQLInstanceConnectionStatusCollection() : base() { }
    }
}

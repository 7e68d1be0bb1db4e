/*
 * A serializable list of SQLDatabase contracts, built internally by wrapping each repository
 * Database in turn; a null source leaves the list empty.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Melretro.SQLelements.Core.Repository.Data;

namespace Melretro.SQLelements.Service.DataContracts.v1
{

    [CollectionDataContract]
    public class SQLDatabaseCollection : List<SQLDatabase>
    {
        public SQLDatabaseCollection() : base() { }

        internal SQLDatabaseCollection(IEnumerable<Database> c)
        {
            if (c == null)
            {
                return;
            }
            foreach (Database db in c)
            {
                // Items keep the source's enumeration order.
                Add(new SQLDatabase(db));
            }
        }
    }
}

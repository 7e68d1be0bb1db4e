/*
 * Serializable list of SQLDatabaseFile items, each converted from one element of a repository
 * DatabaseFileCollection in enumeration order.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Melretro.SQLelements.Core.Repository.Data;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    /// <summary>
    /// Collection of Database Files to be returned by REST
    /// </summary>
    [CollectionDataContract]
    public class SQLDatabaseFileCollection : List<SQLDatabaseFile>
    {
        public SQLDatabaseFileCollection()
        { }

        internal SQLDatabaseFileCollection(DatabaseFileCollection c)
        {
            // A null source produces an empty list rather than an error.
            if (c == null)
                return;
            foreach (DatabaseFile item in c)
            {
                Add(new SQLDatabaseFile(item));
            }
        }
    }
}

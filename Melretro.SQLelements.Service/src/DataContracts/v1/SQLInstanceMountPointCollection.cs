/*
 * Serializable list of SQLInstanceMountPoint items, each built from one MountPoint of a repository
 * MountPointCollection, preserving order.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Melretro.SQLelements.Core.Repository.Data;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    /// <summary>
    /// Collection of MountPoints to be returned by REST
    /// </summary>
    [CollectionDataContract]
    public class SQLInstanceMountPointCollection : List<SQLInstanceMountPoint>
    {
        public SQLInstanceMountPointCollection()
        { }

        internal SQLInstanceMountPointCollection(MountPointCollection c)
        {
            // A null collection yields an empty list instead of throwing.
            if (c == null)
                return;
            foreach (MountPoint item in c)
            {
                Add(new SQLInstanceMountPoint(item));
            }
        }

    }
}

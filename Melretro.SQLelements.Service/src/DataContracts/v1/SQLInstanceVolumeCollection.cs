/*
 * Serializable list of SQLInstanceVolume items, each converted from one Volume of a repository
 * VolumeCollection in order.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Melretro.SQLelements.Core.Repository.Data;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    /// <summary>
    /// Collection of Volumes to be returned by REST
    /// </summary>
    [CollectionDataContract]
    public class SQLInstanceVolumeCollection : List<SQLInstanceVolume>
    {
        public SQLInstanceVolumeCollection()
        { }

        internal SQLInstanceVolumeCollection(VolumeCollection c)
        {
            // Without a source, the list stays empty.
            if (c == null)
                return;
            foreach (Volume item in c)
            {
                Add(new SQLInstanceVolume(item));
            }
        }

    }
}

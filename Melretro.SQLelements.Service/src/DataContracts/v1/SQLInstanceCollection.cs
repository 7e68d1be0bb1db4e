using System.Collections.Generic;
using System.Runtime.Serialization;
using Melretro.SQLelements.Core.Repository.Data;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    /// <summary>
    /// Serialized as a plain JSON array of SQLInstance items.
    /// </summary>
    [CollectionDataContract]
    public class SQLInstanceCollection : List<SQLInstance>
    {
        public SQLInstanceCollection() : base() { }

        /// <summary>
        /// When this collection was converted from a SQLInstance list. This is how it was constructed as the constructor can take a InstanceCollection
        /// </summary>
        internal SQLInstanceCollection(InstanceCollection c) {
            // A null source gives an empty collection. Items keep the source order.
            if (c == null) {
                return;
            }
            foreach (Instance ins in c){
                Add(new SQLInstance(ins));
            }
        }
    }
}

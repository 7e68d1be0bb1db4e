/*
 * Wire list of instances with host names, built element by element so each entry goes through the
 * SQLInstanceWithHostNames constructor.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Melretro.SQLelements.Core.Repository.Data;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [CollectionDataContract]
    public class SQLInstanceWithHostNamesCollection : List<SQLInstanceWithHostNames>
    {
        public SQLInstanceWithHostNamesCollection()
        {
        }

        internal SQLInstanceWithHostNamesCollection(InstanceWithHostNamesCollection c)
        {
            // A null source yields an empty list instead of an exception.
            if (c == null)
                return;

            foreach (var i in c)
                Add(new SQLInstanceWithHostNames(i));
        }
    }
}

/*
 * A list of InstanceWithHostNames filled from a SqlDataReader, one item per row.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.Extensions;

#nullable enable

namespace Melretro.SQLelements.Core.Repository.Data
{
    internal class InstanceWithHostNamesCollection : List<InstanceWithHostNames>
    {
        #region Constructors

        public InstanceWithHostNamesCollection()
        {
        }

        public InstanceWithHostNamesCollection(SqlDataReader r)
            : this()
        {
            // Reads every remaining row, so an empty result gives an empty list.
            while(r.Read())
            {
                Add(new InstanceWithHostNames(r));
            }
        }

        #endregion Constructors
    }
}

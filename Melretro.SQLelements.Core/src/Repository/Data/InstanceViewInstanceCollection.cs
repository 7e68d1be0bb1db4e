/*
 * Two repository data types built straight from a SqlDataReader: a list that gathers every
 * remaining row into InstanceViewInstance objects, and a record of instance counts read by column
 * name from the reader's current row.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.Extensions;

#nullable enable

namespace Melretro.SQLelements.Core.Repository.Data
{
    internal class InstanceViewInstanceCollection : List<InstanceViewInstance>
    {
        public InstanceViewInstanceCollection()
        {
        }

        public InstanceViewInstanceCollection(SqlDataReader r)
            : this()
        {
            // Reads the reader to its end, so an empty result leaves the list empty and the reader
            // cannot be reused for these rows.
            while (r.Read())
            {
                this.Add(new InstanceViewInstance(r));
            }
        }
    }

    internal class InstanceCounts
    {
        #region Properties

        public int Registered { get; private set; }

        public int Discovered { get; private set; }

        public int Removed { get; private set; }

        public int Up { get; private set; }

        public int Down { get; private set; }

        public int Disabled { get; private set; }

        #endregion Properties

        #region Constructors

        public InstanceCounts(SqlDataReader r)
        {
            // Does not call Read itself, so the caller must have already moved the reader onto the
            // row holding the six count columns.
            this.Registered = r.ReadColumn<int>("registered");
            this.Discovered = r.ReadColumn<int>("discovered");
            this.Removed = r.ReadColumn<int>("removed");
            this.Up = r.ReadColumn<int>("up");
            this.Down = r.ReadColumn<int>("down");
            this.Disabled = r.ReadColumn<int>("disabled");
        }

        #endregion Constructors
    }
}

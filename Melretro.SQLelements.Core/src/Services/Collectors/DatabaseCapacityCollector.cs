/*
 * Runs the DatabaseFileCapacity batch and groups its rows by db_id. The first row for an id
 * creates a DatabaseCapacity_Database from that row, and every further row with the same id is
 * added to it through AddFile. Databases returns the grouped results as a read-only list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;

namespace Melretro.SQLelements.Core.Services.Collectors
{
    using Melretro.SQLelements.Common.Extensions;
    using Melretro.SQLelements.Common.SqlServer;
    using Melretro.SQLelements.Core.Batches;
    using Melretro.SQLelements.Core.Services.Collectors.SQL;

    /// <summary>
    /// collector for database capacity
    /// </summary>
    internal class DatabaseCapacityCollector : BaseSqlCollector
    {
        /// <summary>
        /// get the databases collected
        /// </summary>
        public ReadOnlyCollection<DatabaseCapacity_Database> Databases
        {
            get
            {
                if (_databases == null)
                {
                    return null;
                }

                if (_databases.Values == null)
                {
                    return null;
                }

                // The values are copied into a new list, so later reads do not change a collection
                // already returned.
                return new ReadOnlyCollection<DatabaseCapacity_Database>(_databases.Values.ToList());
            }
        }

        /// <summary>
        /// Keyed by db_id. Entries build up across calls to CommandComplete and are never cleared,
        /// so rows for one database are merged even if they arrive in separate result sets.
        /// </summary>
        private Dictionary<int, DatabaseCapacity_Database> _databases = new Dictionary<int, DatabaseCapacity_Database>();

        /// <summary>
        /// constructor for <see cref="DatabaseCapacityCollector"/>
        /// </summary>
        /// <param name="ver">sql server version</param>
        /// <param name="state">The state</param>
        public DatabaseCapacityCollector(SqlServerVersion ver, CollectorState state)
            : base(BatchFinder.GetBatch("DatabaseFileCapacity", ver), state)
        {
        }

        /// <summary>
        /// close datareader
        /// </summary>
        /// <param name="dr">datareader executed</param>
        /// <param name="elapsed">execution time</param>
        protected override void CommandComplete(SqlDataReader dr, long elapsed)
        {
            while (dr.Read())
            {
                var key = dr.ReadColumn<int>("db_id");

                DatabaseCapacity_Database dbc;
                if (!_databases.TryGetValue(key, out dbc))
                {
                    // The constructor consumes the first row for the database, so AddFile is only
                    // called for the rows after it.
                    _databases.Add(key, dbc = new DatabaseCapacity_Database(dr));
                }
                else
                {
                    // A row with a db_id that was already seen is added to that database as
                    // another file.
                    dbc.AddFile(dr);
                }
            }
        }
    }
}

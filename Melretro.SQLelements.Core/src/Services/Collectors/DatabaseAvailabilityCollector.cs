/*
 * Runs the DatabaseAvailability batch for the given server version and keeps one
 * DatabaseAvailability_Database per distinct "name" value, built from the first row with that
 * name. Later rows with the same name are ignored. Databases returns the collected entries as a
 * read-only list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core.Batches;
using Melretro.SQLelements.Core.Services.Collectors.SQL;

namespace Melretro.SQLelements.Core.Services.Collectors
{
    /// <summary>
    /// collector for database availability
    /// </summary>
    internal class DatabaseAvailabilityCollector : BaseSqlCollector
    {
        /// <summary>
        /// get the databases
        /// </summary>
        public ReadOnlyCollection<DatabaseAvailability_Database> Databases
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

                // The values are copied into a new list, so a returned collection does not change
                // when more rows are read; the order follows the dictionary's enumeration.
                return new ReadOnlyCollection<DatabaseAvailability_Database>(_databases.Values.ToList());
            }
        }

        /// <summary>
        /// Keyed by database name with the default case-sensitive comparer, so "Sales" and "sales"
        /// count as two databases. Entries build up across calls to CommandComplete and are never
        /// cleared.
        /// </summary>
        private Dictionary<string, DatabaseAvailability_Database> _databases = new Dictionary<string, DatabaseAvailability_Database>();

        /// <summary>
        /// Constructor for <see cref="DatabaseAvailabilityCollector"/>
        /// </summary>
        /// <param name="ver">sql server version</param>
        /// <param name="state">The state</param>
        public DatabaseAvailabilityCollector(SqlServerVersion ver, CollectorState state)
            : base(BatchFinder.GetBatch("DatabaseAvailability", ver), state)
        {
        }

        /// <summary>closes the datareader</summary>
        /// <param name="dr">datareader</param>
        /// <param name="elapsed">execution time</param>
        protected override void CommandComplete(SqlDataReader dr, long elapsed)
        {
            while (dr.Read())
            {
                var key = dr.ReadColumn<string>("name");

                DatabaseAvailability_Database d;
                // Only the first row for a name creates an entry; its other columns from later
                // rows are not read.
                if (!_databases.TryGetValue(key, out d))
                {
                    _databases.Add(key, d = new DatabaseAvailability_Database(dr));
                }
            }
        }
    }
}

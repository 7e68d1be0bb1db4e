namespace Melretro.SQLelements.Core.Services.Collectors
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Data.SqlClient;
    using System.Linq;

    using Core.Services.Collectors.SQL;

    using Common.Extensions;

    /// <summary>
    /// Collects information about database file sizes (reserved space).
    /// </summary>
    internal class DatabaseFilesCollector : BaseSqlCollector
    {
        /// <summary>
        /// Databases are keyed by the "name" column. Keys use the dictionary's default comparer, so
        /// names that differ only in case make separate entries.
        /// </summary>
        private Dictionary<string, DatabaseFiles_Database> _databases =
            new Dictionary<string, DatabaseFiles_Database>();

        /// <summary>
        /// Gets the collection snapshots for each database.
        /// </summary>
        public ReadOnlyCollection<DatabaseFiles_Database> Databases
        {
            get
            {
                if (_databases == null) return null;
                if (_databases.Values == null) return null;
                // Each call builds a new list from the dictionary values. Callers get a snapshot,
                // and later reads do not change it. The order follows the dictionary, not the row
                // order.
                return new ReadOnlyCollection<DatabaseFiles_Database>(_databases.Values.ToList());
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DatabaseFilesCollector"/> class.
        /// </summary>
        /// <param name="ver">The SQL Server version.</param>
        /// <param name="state">The initial state to use.</param>
        public DatabaseFilesCollector(Melretro.SQLelements.Common.SqlServer.SqlServerVersion ver, CollectorState state) :
            base(Batches.BatchFinder.GetBatch("DatabaseFiles", ver), state)
        {
        }

        /// <summary>
        /// Handles the CommandComplete event on the wrapped DbCommand object.
        /// </summary>
        /// <param name="dr">The resulting SqlDataReader.</param>
        /// <param name="elapsed">The elapsed time in milliseconds.</param>
        protected override void CommandComplete(SqlDataReader dr, long elapsed)
        {
            // Each row describes one file. The first row for a name creates the database, and any
            // later rows with that name are added to it as extra files.
            while (dr.Read())
            {
                string name = dr.ReadColumn<string>("name");
                DatabaseFiles_Database db;
                if (!_databases.TryGetValue(name, out db))
                {
                    // This constructor takes in the current row, so that first file is not passed
                    // to AddFile.
                    _databases.Add(name, db = new DatabaseFiles_Database(dr));
                }
                else
                {
                    db.AddFile(dr);
                }
            }
        }
    }
}

namespace Melretro.SQLelements.Core.Services.Collectors
{
    using System;
    using System.Data.SqlClient;

    using Common.Extensions;
    using Common.Helpers;
    using Melretro.SQLelements.Core.Batches;

    using TracerX;

    /// <summary>
    /// Collects the date and timestamp of the last completed successful DBCC against the specified database.
    /// </summary>
    internal class LastDbccCheckdbCollector : BaseSqlCollector
    {
        /// <summary>
        /// The timestamp stays at DateTime.MinValue unless a row is read. When no rows come back,
        /// MinValue is the result.
        /// </summary>
        private DateTime _timestamp = DateTime.MinValue;

        /// <summary>
        /// Gets the date and timestamp of the last successful DBCC.  Non-nullable because
        /// we cannot determine the timestamp during collection errors.  Always query for
        /// full last_dbcc_info column even though we only need last_dbcc_checkdb.  If the
        /// collection is interrupted, we still get the last last_dbcc_checkdb result from
        /// the full query, defaulting the value to DateTime.MinValue in this case.  This
        /// won't mess up the parallel arrays between the modules or rule sets.
        /// </summary>
        public DateTime Timestamp         
        {
            get
            {
                return this._timestamp;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LastDbccCheckdbCollector"/> class.
        /// </summary>
        /// <param name="ver">The SQL Server version.</param>
        /// <param name="database">Name of the database to check.</param>
        /// <param name="state">The initial collector state.</param>
        public LastDbccCheckdbCollector(
            Melretro.SQLelements.Common.SqlServer.SqlServerVersion ver, string database, CollectorState state) : base(
            Batches.BatchFinder.GetBatch(
                "LastDbccCheckdb", GetReplacementValues(database), ver),
            state)
        {
        }

        private static BatchFinder.ReplaceNameValue[] GetReplacementValues(string database)
        {
            // Quotes are escaped before the name is placed into the batch text, so a database name
            // containing quotes still yields a valid batch.
            database = SqlServerHelper.EscapeQuotes(database);
            return new[]
                       {
                           new BatchFinder.ReplaceNameValue
                               {
                                   // The batch text uses DATABASE_NAME as its placeholder, and it
                                   // is replaced with the escaped name.
                                   Name = "DATABASE_NAME", Value = database
                               }
                       };
        }

        /// <summary>
        /// Handles the CommandComplete event on the wrapped DbCommand object.
        /// </summary>
        /// <param name="dr">The resulting SqlDataReader.</param>
        /// <param name="elapsed">The elapsed time in milliseconds.</param>
        protected override void CommandComplete(SqlDataReader dr, long elapsed)
        {
            // Every row overwrites the timestamp, so the value from the last row read is the one
            // kept.
            while (dr.Read())
            {
                this._timestamp = dr.ReadColumn<DateTime>("last_dbcc_checkdb");
            }
        }
    }
}

/*
 * Builds in-memory lists of database summary rows and database performance-history rows from a
 * SqlDataReader. Each collection constructor drains the reader with Read and passes each row to
 * the element's reader constructor, which pulls named columns off the current row. The reader must
 * therefore be positioned before the first row, and it is left exhausted.
 * DatabasePerformanceHistory uses its ID for equality and hashing, and its Clone makes a shallow
 * copy.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Extensions;

namespace Melretro.SQLelements.Core.Repository.Data
{
    class DatabaseSummaryCollection : List<DatabaseSummary>
    {
        public DatabaseSummaryCollection()
        {
        }

        /// <summary>
        /// Consumes every remaining row, so an empty result set yields an empty list. The reader is
        /// not closed here and stays with the caller.
        /// </summary>
        public DatabaseSummaryCollection(SqlDataReader r)
            : this()
        {
            while (r.Read())
            {
                Add(new DatabaseSummary(r));
            }
        }
    }

    [Serializable]
    class DatabasePerformanceHistory : ICloneable
    {
        public int ID { get; set; }
        public int DatabaseID { get; set; }
        public long TransactionsPerSec { get; set; }
        public DateTime PerformanceDate { get; set; }

        public DatabasePerformanceHistory()
        {

        }

        /// <summary>
        /// Reads only the current row, so the caller must already have advanced the reader. The
        /// column names must match those in the result set.
        /// </summary>
        public DatabasePerformanceHistory(SqlDataReader r)
        {
            ID = r.ReadColumn<int>("database_performance_history_id");
            DatabaseID = r.ReadColumn<int>("database_id");
            TransactionsPerSec = r.ReadColumn<long>("transactions_per_sec");
            PerformanceDate = r.ReadColumn<DateTime>("performance_date");
        }

        #region ICloneable Members
        public object Clone()
        {
            return this.MemberwiseClone() as DatabasePerformanceHistory;
        }
        #endregion

        public override int GetHashCode()
        {
            return this.ID.GetHashCode();
        }
        /// <summary>
        /// Two histories are equal when their IDs match, whatever their dates or rates. A
        /// non-history argument falls back to reference equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            DatabasePerformanceHistory objecToCompare = obj as DatabasePerformanceHistory;
            if (objecToCompare == null)
                return base.Equals(obj);

            return this.ID == objecToCompare.ID;
        }
    }

    class DatabasePerformanceHistoryCollection : List<DatabasePerformanceHistory>
    {
        public DatabasePerformanceHistoryCollection()
        {
        }

        public DatabasePerformanceHistoryCollection(SqlDataReader r)
            : this()
        {
            while (r.Read())
            {
                Add(new DatabasePerformanceHistory(r));
            }
        }
    }
}

/*
 * Builds a list of instance summaries from every row a SqlDataReader returns and reorders it in
 * place by a chosen key. Numeric keys sort descending, largest first, by comparing i2 with i1; any
 * other SortResultsBy value falls back to ascending order by name.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Melretro.SQLelements.Core.Enums;

namespace Melretro.SQLelements.Core.Repository.Data
{
    internal class InstanceSummaryCollection : List<InstanceSummary>
    {
        public InstanceSummaryCollection()
            : base()
        {
        }

        // this constructor is used to populate the collection returned by either Select procedures
        public InstanceSummaryCollection(SqlDataReader r)
            : this()
        {
            while (r.Read())
            {
                Add(new InstanceSummary(r));
            }
        }

        /// <summary>
        /// List.Sort is not stable, so items with equal keys may change their relative order on
        /// each call.
        /// </summary>
        public void Sort(SortResultsBy sb)
        {
            switch (sb)
            {
                case SortResultsBy.DatabaseCount:
                    // i2 is compared with i1, so database counts 3, 10 and 7 come out as 10, 7, 3.
                    Sort((i1, i2) => i2.DatabaseCount.CompareTo(i1.DatabaseCount));
                    break;
                case SortResultsBy.DataSize:
                    Sort((i1, i2) => i2.TotalDataPageCount.CompareTo(i1.TotalDataPageCount));
                    break;
                case SortResultsBy.LogSize:
                    Sort((i1, i2) => i2.TotalLogPageCount.CompareTo(i1.TotalLogPageCount));
                    break;
                case SortResultsBy.Activity:
                    Sort((i1, i2) => i2.TransactionsPerSec.CompareTo(i1.TransactionsPerSec));
                    break;
                default:
                    // Every item needs a non-null Name here, since CompareTo is called on it;
                    // string.CompareTo compares by the current culture.
                    Sort((i1, i2) => i1.Name.CompareTo(i2.Name));
                    break;
            }
        }
    }
}

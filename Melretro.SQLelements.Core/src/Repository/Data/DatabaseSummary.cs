/*
 * Holds one database's summary row: its name, owning instance, page counts, transaction rate,
 * availability and status, all filled by column name from a SqlDataReader through ReadColumn. Two
 * summaries count as the same database when ID and Name match, while hashing uses ID alone, so
 * these objects can serve as keys in hashed collections.
 */
using System;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Extensions;

namespace Melretro.SQLelements.Core.Repository.Data
{
    [Serializable()]
    internal class DatabaseSummary
    {
        public string Name { get; set; }
        public string InstanceName { get; set; }
        public int ID { get; set; }
        public int InstanceID { get; set; }
        public long TotalPageCount { get; set; }
        public long TotalDataPageCount { get; set; }
        public long TotalLogPageCount { get; set; }
        public long TransactionsPerSec { get; set; }
        public bool Enabled { get; set; }
        public int Availability { get; set; }
        public int Status { get; set; }
        public DateTime AvailabilityDate { get; set; }

        public DatabaseSummary()
        {
        }
        
        /// <summary>
        /// The reader must already sit on a row, and the query must return every column named
        /// below; this constructor reads the current row and never advances the reader.
        /// </summary>
        public DatabaseSummary(SqlDataReader r)
        {
            Name = r.ReadColumn<string>("database_name");            
            ID = r.ReadColumn<int>("database_id");
            InstanceID = r.ReadColumn<int>("instance_id");
            InstanceName = r.ReadColumn<string>("instance_name");
            TotalPageCount = r.ReadColumn<long>("page_count");
            TotalDataPageCount = r.ReadColumn<long>("data_page_count");
            TotalLogPageCount = r.ReadColumn<long>("log_page_count");
            TransactionsPerSec = r.ReadColumn<long>("transactions_per_sec");
            Availability = r.ReadColumn<int>("availability");
            Status = r.ReadColumn<int>("status");
            Enabled = r.ReadColumn<bool>("enabled");
            AvailabilityDate = r.ReadColumn<DateTime>("availability_date");
            
        }

        /// <summary>
        /// Equal objects always share an ID, so hashing on ID alone stays consistent with Equals;
        /// rows with the same ID but different names only collide.
        /// </summary>
        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Anything that is not a DatabaseSummary becomes null through the as cast and so
            // compares unequal.
            return Equals(obj as DatabaseSummary);
        }

        public bool Equals(DatabaseSummary obj)
        {
            if (obj == null) return false;
            return ID == obj.ID && Name == obj.Name;
        }
    }
}

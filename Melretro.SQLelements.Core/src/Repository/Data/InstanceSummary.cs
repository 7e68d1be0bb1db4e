/*
 * Carries one SQL Server instance's summary row for listings: database counts, data and log page
 * totals, alert counts, transaction figures, response time and availability. It is filled from a
 * SqlDataReader row by column name. Data and log sizes in megabytes are derived from the stored
 * page counts each time they are read. The version text is passed through
 * SqlServerVersion.ToDisplayVersion on load, so SqlVersion holds that result rather than the raw
 * column. Clone gives a shallow copy that shares nothing mutable. Equality matches on ID and Name,
 * while hashing uses ID only.
 */
using System;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.SqlServer;

namespace Melretro.SQLelements.Core.Repository.Data
{
    // ReSharper disable PropertyCanBeMadeInitOnly.Global
    [Serializable]
    internal class InstanceSummary : ICloneable
    {
        public string Name { get; set; }
        public int ID { get; set; }
        public bool Enabled { get; set; }
        public int DatabaseCount { get; set; }
        public int DisabledDatabaseCount { get; set; }
        public string SqlVersion { get; set; }
        public string Location { get; set; }
        public string Owner { get; set; }
        public int Port { get; set; }
        public long TotalDataPageCount { get; set; }
        public long TotalLogPageCount { get; set; }
        /// <summary>
        /// Both sizes are recomputed on each get from their page counts, so setting
        /// TotalDataPageCount or TotalLogPageCount is the only way to change them.
        /// </summary>
        public double TotalDataSizeMB { get { return MathHelper.PageCountToMB(TotalDataPageCount); } }
        public double TotalLogSizeMB { get { return MathHelper.PageCountToMB(TotalLogPageCount); } }
        public int AlertCount { get; set; }
        public int DatabaseAlertCount { get; set; }
        public long ResponseTime { get; set; }
        public int Availability { get; set; }
        public int AvailabilityCode { get; set; }
        public DateTime AvailabilityDate { get; set; }
        public long Transactions { get; set; }
        public long TransactionsPerSec { get; set; }

        public InstanceSummary() { }

        /// <summary>
        /// Expects the reader to be positioned on a row already. Columns are looked up by name, so
        /// the order of these reads is free, but each name must match a column the query returns.
        /// </summary>
        public InstanceSummary(SqlDataReader r)
        {
            Name = r.ReadColumn<string>("name");
            Enabled = r.ReadColumn<bool>("enabled");
            ID = r.ReadColumn<int>("instance_id");
            DatabaseCount = r.ReadColumn<int>("database_count");
            DisabledDatabaseCount = r.ReadColumn<int>("disabled_database_count");
            // This is the only column transformed on read; every other value is stored exactly as
            // the reader returns it.
            SqlVersion = SqlServerVersion.ToDisplayVersion(r.ReadColumn<string>("sql_version"));
            Location = r.ReadColumn<string>("location");
            Owner = r.ReadColumn<string>("owner");
            Port = r.ReadColumn<int>("port");
            TotalDataPageCount = r.ReadColumn<long>("data_page_count");
            TotalLogPageCount = r.ReadColumn<long>("log_page_count");
            AlertCount = r.ReadColumn<int>("instance_alert_count");
            DatabaseAlertCount = r.ReadColumn<int>("database_alert_count");
            TransactionsPerSec = r.ReadColumn<long>("transactions_per_sec");
            Transactions = r.ReadColumn<long>("transactions");
            ResponseTime = r.ReadColumn<long>("response_time");
            Availability = r.ReadColumn<int>("availability");
            AvailabilityCode = r.ReadColumn<int>("availability_code");
            AvailabilityDate = r.ReadColumn<DateTime>("availability_date");
        }

        public object Clone()
        {
            var obj = MemberwiseClone() as InstanceSummary;
            return obj;
        }

        public override int GetHashCode()
        {
            // Hashing on ID alone stays consistent with Equals, since any two objects it calls
            // equal share an ID.
            return ID.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as InstanceSummary);
        }

        public bool Equals(InstanceSummary obj)
        {
            // A null argument, or one that is not an InstanceSummary, lands here;
            // base.Equals(null) returns false, so no instance ever equals null.
            if (obj == null)
                return base.Equals(obj);

            return ID == obj.ID && Name == obj.Name;
        }
    }
    // ReSharper restore PropertyCanBeMadeInitOnly.Global
}

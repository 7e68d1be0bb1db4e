/*
 * Maps rows of instance availability checks, with response time, availability, code and check
 * date, onto InstanceAvailabilityHistory objects and collects a reader's rows into an
 * InstanceAvailabilityHistoryCollection.
 */
using System;
using System.Data.SqlClient;

using Melretro.SQLelements.Common.Extensions;
using System.Collections.Generic;

namespace Melretro.SQLelements.Core.Repository.Data
{
    /// <summary>
    /// Unlike the other row classes here it has no Clone and no Equals or GetHashCode override, so
    /// list lookups such as Contains compare references.
    /// </summary>
    [Serializable]
    internal class InstanceAvailabilityHistory
    {
        #region Properties

        public int ID { get; set; }

        public int InstanceID { get; set; }

        public long ResponseTime { get; set; }

        public int Availability { get; set; }

        public int AvailabilityCode { get; set; }

        public DateTime AvailabilityDate { get; set; }

        #endregion

        #region Constructors

        public InstanceAvailabilityHistory()
        {
        }

        /// <summary>
        /// Reads the current row by column name; the caller must have advanced the reader with Read
        /// first.
        /// </summary>
        public InstanceAvailabilityHistory(SqlDataReader dataReader)
        {
            this.ID = dataReader.ReadColumn<int>("instance_availability_history_id");
            this.InstanceID = dataReader.ReadColumn<int>("instance_id");
            this.ResponseTime = dataReader.ReadColumn<long>("response_time");
            this.Availability = dataReader.ReadColumn<int>("availability");
            this.AvailabilityCode = dataReader.ReadColumn<int>("availability_code");
            this.AvailabilityDate = dataReader.ReadColumn<DateTime>("availability_date");
        }

        #endregion
    }

    internal class InstanceAvailabilityHistoryCollection : List<InstanceAvailabilityHistory>
    {
        #region Constructor

        public InstanceAvailabilityHistoryCollection()
        {
        }

        /// <summary>
        /// Loops Read until it returns false, adding one entry per row.
        /// </summary>
        public InstanceAvailabilityHistoryCollection(SqlDataReader r): this()
        {
            while (r.Read())
            {
                this.Add(new InstanceAvailabilityHistory(r));
            }
        }

        #endregion
    }
}

/*
 * Holds one availability history row for a database, filled from the current row of a
 * SqlDataReader by column name through the ReadColumn extension. The reader must already be on a
 * row; the matching collection class calls Read before building each instance.
 */
using System;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Extensions;

namespace Melretro.SQLelements.Core.Repository.Data
{
    [Serializable]
    internal class DatabaseAvailabilityHistory
    {

        #region Public Properties

        public int ID { get; set; }
        public int DatabaseID { get; set; }
        public int Availability { get; set; }
        public int Status { get; set; }
        public DateTime AvailabilityDate { get; set; }

        #endregion

        #region Constructors

        public DatabaseAvailabilityHistory()
        {
            
        }

        /// <summary>
        /// Reads five columns from the current row only and never advances the reader, so the
        /// caller owns the Read loop and the reader's lifetime.
        /// </summary>
        public DatabaseAvailabilityHistory(SqlDataReader dataReader)
            : base()
        {
            ID = dataReader.ReadColumn<int>("database_availability_history_id");
            DatabaseID = dataReader.ReadColumn<int>("database_id");
            Availability = dataReader.ReadColumn<int>("availability");
            Status = dataReader.ReadColumn<int>("status");
            AvailabilityDate = dataReader.ReadColumn<DateTime>("availability_date");

        }

        #endregion

    }
}

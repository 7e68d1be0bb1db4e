/*
 * Holds the three totals of one aggregate row of instance availability history, copied from the
 * current row of a SqlDataReader by column name. No averages are computed here; each value is kept
 * exactly as read.
 */
using System;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Extensions;

namespace Melretro.SQLelements.Core.Repository.Data
{
    [Serializable]
    internal class InstanceAvailabilityHistoryAggregates
    {
        public int TotalRecords { get; set; }
        public int TotalResponseTime { get; set; }
        public int TotalAvailable { get; set; }

        public InstanceAvailabilityHistoryAggregates() { }

        public InstanceAvailabilityHistoryAggregates(SqlDataReader dataReader) 
		    : base() 
	    {
		    TotalRecords = dataReader.ReadColumn<int>("total_records");
		    TotalResponseTime = dataReader.ReadColumn<int>("total_response_time");
		    TotalAvailable = dataReader.ReadColumn<int>("total_available");
	    }
    }
}

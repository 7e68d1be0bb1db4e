/*
 * Carries one row of environment-wide summary and alert counts, read from the current row of a
 * SqlDataReader. Counts are read as int and page totals as Int64. The data and log sizes in MB are
 * not stored; each get recomputes them from the page counts through MathHelper.PageCountToMB, so
 * they always follow the page-count setters.
 */
using System;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;

namespace Melretro.SQLelements.Core.Repository.Data
{
	[Serializable]
	internal class EnvironmentOverview
	{
		// Summary Metrics
		public int InstanceCount { get; set; }
		public int DisabledInstanceCount { get; set; }
		public int DiscoveredInstanceCount { get; set; }
		public int DatabaseCount { get; set; }
		public int DisabledDatabaseCount { get; set; }
		public int ServerCount { get; set; }
		public Int64 TotalDataPageCount { get; set; }
		public Int64 TotalLogPageCount { get; set; }
		/// <summary>
		/// Derived on every read, never cached; setting TotalDataPageCount is enough to change this
		/// value.
		/// </summary>
		public double TotalDataSizeMB { get { return MathHelper.PageCountToMB(TotalDataPageCount); } }
		public double TotalLogSizeMB { get { return MathHelper.PageCountToMB(TotalLogPageCount); } }

		// Alerts Metrics
		public int AlertCount { get; set; }
		public int CriticalInstanceCount { get; set; }
		public int WarningInstanceCount { get; set; }
		public int UpInstanceCount { get; set; }
		public int DownInstanceCount { get; set; }
		public int DatabaseAlertCount { get; set; }
		public int DatabasesWithAlerts { get; set; }

		public EnvironmentOverview() { }

		/// <summary>
		/// Reads a single row; the reader must already be positioned on it, because this
		/// constructor never calls Read. Each column name must match the result set.
		/// </summary>
		public EnvironmentOverview(SqlDataReader r)
			: base()
		{
			// Summary Metrics
			InstanceCount = r.ReadColumn<int>("instance_count");
			DisabledInstanceCount = r.ReadColumn<int>("disabled_instance_count");
			DiscoveredInstanceCount = r.ReadColumn<int>("discovered_instance_count");
			DatabaseCount = r.ReadColumn<int>("database_count");
			DisabledDatabaseCount = r.ReadColumn<int>("disabled_database_count");
			ServerCount = r.ReadColumn<int>("server_count");

			TotalDataPageCount = r.ReadColumn<Int64>("total_data_page_count");
			TotalLogPageCount = r.ReadColumn<Int64>("total_log_page_count");

			// Alerts Metrics
			AlertCount = r.ReadColumn<int>("alert_count");
			CriticalInstanceCount = r.ReadColumn<int>("critical_instance_count");
			WarningInstanceCount = r.ReadColumn<int>("warning_instance_count");
			// Down is read before up here, unlike the property order; each call looks up its own
			// column by name, so the order of these calls does not change the result.
			DownInstanceCount = r.ReadColumn<int>("down_instance_count");
			UpInstanceCount = r.ReadColumn<int>("up_instance_count");
			DatabaseAlertCount = r.ReadColumn<int>("database_alert_count");
			DatabasesWithAlerts = r.ReadColumn<int>("databases_with_alerts");
		}
	}
}

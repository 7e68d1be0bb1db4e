/*
 * Wraps the repository's stored procedures for server configuration, product configuration, alert
 * metadata, thresholds, alerts and recommendations. Most operations come as a pair of overloads.
 * One opens its own connection with OpenConnection, disposes it, and delegates to the other. The
 * other takes the caller's ISqlConnection, so several calls can share one connection. Result rows
 * are mapped by column position in LoadAlertMetaData and LoadAlertThreshold, and by LoadAlert for
 * alerts. p_GetAlertConfiguration reads metadata, thresholds and alerts as successive result sets,
 * in that fixed order, into caller-supplied dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core.Alerts;
using Melretro.SQLelements.Core.Repository.Data;
using TracerX;

namespace Melretro.SQLelements.Core.Repository
{
	/// <summary>
	/// Manager for calling repository procedures.
	/// </summary>
	internal static partial class RepositoryManager
	{

		#region Members

		#region Instance Configuration

		/// <summary>
		/// Takes only a caller-supplied connection. Only the first row is mapped; extra rows are
		/// ignored, and null is returned when the procedure yields no row.
		/// </summary>
		public static ServerConfiguration p_GetServerConfigurationByInstanceId(ISqlConnection connection, int instance_id)
		{
			using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetServerConfigurationByInstanceId"
				, SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id)))
			{
				if (reader.Read() && reader.HasRows)
				{
					return new ServerConfiguration(reader);
				}
			}

			return null;
		}
		/// <summary>
		/// Opens and disposes its own connection around the delete; use the connection overload to
		/// run the delete alongside other calls on one connection.
		/// </summary>
		public static void p_DeleteServerConfiguration(int server_configuration_id)
		{
			using (ISqlConnection connection = OpenConnection())
			{
				p_DeleteServerConfiguration(connection, server_configuration_id);
			}
		}
		public static void p_DeleteServerConfiguration(ISqlConnection connection, int server_configuration_id)
		{
			SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_DeleteServerConfiguration"
				, SqlServerHelper.NewParameter("@server_configuration_id", SqlDbType.Int, server_configuration_id)
				);
		}
		#endregion Instance Configuration

		#region Product Configuration

		/// <summary>
		/// Opens a connection for this single lookup; the result is null when no product setting
		/// has the given name.
		/// </summary>
		public static ProductConfig p_GetProductConfig_byName(string Name)
		{
			using (ISqlConnection connection = OpenConnection())
			{
				return p_GetProductConfig_byName(connection, Name);
			}
		}
		/// <summary>
		/// The name is sent as NVarChar(255). Only the first matching row becomes a ProductConfig,
		/// and null is returned when there is none.
		/// </summary>
		public static ProductConfig p_GetProductConfig_byName(ISqlConnection connection, string Name)
		{
			using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetProductConfig_byName"
				, SqlServerHelper.NewParameter("@Name", SqlDbType.NVarChar, 255, Name)))
			{
				if (reader.Read() && reader.HasRows)
				{
					return new ProductConfig(reader);
				}
			}

			return null;
		}
		public static List<ProductConfig> p_GetProductConfig()
		{
			using (ISqlConnection connection = OpenConnection())
			{
				return p_GetProductConfig(connection);
			}
		}
		/// <summary>
		/// Returns an empty list, never null, when the procedure yields no rows; rows are added in
		/// reader order.
		/// </summary>
		public static List<ProductConfig> p_GetProductConfig(ISqlConnection connection)
		{
			List<ProductConfig> configs = new List<ProductConfig>();

			using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetProductConfig"))
			{
				if (reader.HasRows)
				{
					while (reader.Read())
					{
						configs.Add(new ProductConfig(reader));
					}
				}
			}

			return configs;
		}

		public static void p_AddProductConfig(ProductConfig config)
		{
			using (ISqlConnection connection = OpenConnection())
			{
				p_AddProductConfig(connection, config);
			}
		}

		/// <summary>
		/// config is dereferenced for Name and Value, so a null config throws before anything is
		/// sent. Both values are sized as NVarChar(255).
		/// </summary>
		public static void p_AddProductConfig(ISqlConnection connection, ProductConfig config)
		{
			SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_AddProductConfig"
				, SqlServerHelper.NewParameter("@Name", SqlDbType.NVarChar, 255, config.Name)
				, SqlServerHelper.NewParameter("@Value", SqlDbType.NVarChar, 255, config.Value)
				);
		}

		#endregion Product Configuration


		#region Alert Meta Data

		/// <summary>
		/// Get the alert meta data for the supplied metric or all metrics if metricId is null.
		/// </summary>
		/// <param name="metricId">The metric to retrieve. Use null for all.</param>
		/// <param name="includeTemplate">True to include the message template, false to only include the definition.</param>
		/// <returns></returns>
		public static AlertMetaDataCollection p_GetAlertMetaData(int? metricId, bool includeTemplate)
		{
			using (ISqlConnection connection = OpenConnection())
			{
				return p_GetAlertMetaData(connection, metricId, includeTemplate);
			}
		}

		/// <summary>
		/// Get the alert meta data for the supplied metric or all metrics if metricId is null.
		/// </summary>
		/// <param name="connection">The connection to use.</param>
		/// <param name="metricId">The metric to retrieve. Use null for all.</param>
		/// <param name="includeTemplate">True to include the message template, false to only include the definition.</param>
		/// <returns></returns>
		public static AlertMetaDataCollection p_GetAlertMetaData(ISqlConnection connection, int? metricId, bool includeTemplate)
		{
			// The returned collection is empty rather than null when no rows come back.
			AlertMetaDataCollection meta = new AlertMetaDataCollection();
			// Whether template columns are present is not assumed here: LoadAlertMetaData only
			// reads them when the row has more than 15 fields.
			using (SqlDataReader r = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetAlertMetaData"
				, SqlServerHelper.NewParameter("@metric_id", SqlDbType.Int, (metricId.HasValue) ? (object)metricId.Value : DBNull.Value)
				, SqlServerHelper.NewParameter("@include_template", SqlDbType.Bit, includeTemplate)
				))
			{
				while (r.Read())
				{
					AlertMetaData alert = LoadAlertMetaData(r);
					meta.Add(alert);
				}
			}
			return meta;
		}

		public static void p_SetAlertEnabled(int metricId, bool enabled)
		{
			using (ISqlConnection connection = OpenConnection())
			{
				p_SetAlertEnabled(connection, metricId, enabled);
			}
		}

		/// <summary>
		/// Sends the metric id and the flag as a bit; nothing is returned to show whether a row was
		/// changed.
		/// </summary>
		public static void p_SetAlertEnabled(ISqlConnection connection, int metricId, bool enabled)
		{
			SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_SetAlertEnabled"
				, SqlServerHelper.NewParameter("@metric_id", SqlDbType.Int, metricId)
				, SqlServerHelper.NewParameter("@enabled", SqlDbType.Bit, enabled)
				);
		}

		/// <summary>
		/// Maps columns by position, so the procedure's column order must match: 0 to 14 are the
		/// definition, and 15 to 19 are the optional template. Only columns 10, 14 and 19 are
		/// checked for NULL. The typed getters on the other columns throw SqlNullValueException if
		/// they meet a NULL. The same mapper serves both p_GetAlertMetaData and the first result
		/// set of p_GetAlertConfiguration.
		/// </summary>
		private static AlertMetaData LoadAlertMetaData(SqlDataReader r)
		{
			AlertMetaData alert = new AlertMetaData();
			alert.ID = r.GetInt32(0);
			alert.Name = r.GetString(1);
			alert.IsCriticalSupported = r.GetBoolean(2);
			alert.IsWarningSupported = r.GetBoolean(3);
			alert.IsInformationalSupported = r.GetBoolean(4);
			alert.IsMoreBetter = r.GetBoolean(5);
			alert.ValueType = r.GetString(6);
			alert.DisplayFormat = r.GetString(7);
			alert.Rank = r.GetInt32(8);
			alert.Category = r.GetString(9);
			if (!r.IsDBNull(10)) alert.Description = r.GetString(10);
			alert.Alertable = r.GetBoolean(11);
			alert.Enabled = r.GetBoolean(12);
			alert.Exclusive = r.GetBoolean(13);
			// A NULL link column leaves LinkJSON null rather than an empty string.
			if (!r.IsDBNull(14))
				alert.LinkJSON = r.GetString(14);
			else
				alert.LinkJSON = null;

			// The row's width picks the case. A 15-column row (indices 0 to 14) leaves Template
			// unset, while a 20-column row fills Plural, PluralPreview, Title, Preview and, when
			// not NULL, KnowledgeBase.
			if (r.FieldCount > 15)
			{
				AlertTemplate template = new AlertTemplate();
				template.Plural = r.GetString(15);
				template.PluralPreview = r.GetString(16);
				template.Title = r.GetString(17);
				template.Preview = r.GetString(18);
				if (!r.IsDBNull(19)) template.KnowledgeBase = r.GetString(19);
				alert.Template = template;
			}
			return alert;
		}
		#endregion Alert Meta Data

		#region Thresholds

		/// <summary>
		/// Opens its own connection; every filter is optional and passed through unchanged to the
		/// connection overload.
		/// </summary>
		public static AlertThresholdCollection p_GetAlertThresholds(int? metricId, int? instanceId, int? databaseId, int? resourceId, string resourceType)
		{
			using (ISqlConnection connection = OpenConnection())
			{
				return p_GetAlertThresholds(connection, metricId, instanceId, databaseId, resourceId, resourceType);
			}
		}
		/// <summary>
		/// Each null filter is sent as DBNull, and resourceType is sized as NVarChar(256). The
		/// collection is empty, not null, when nothing matches.
		/// </summary>
		public static AlertThresholdCollection p_GetAlertThresholds(ISqlConnection connection, int? metricId, int? instanceId, int? databaseId, int? resourceId, string resourceType)
		{
			AlertThresholdCollection thresholds = new AlertThresholdCollection();
			using (SqlDataReader r = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetAlertThresholds"
				, SqlServerHelper.NewParameter("@metric_id", SqlDbType.Int, (metricId.HasValue) ? (object)metricId.Value : DBNull.Value)
				, SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, (instanceId.HasValue) ? (object)instanceId.Value : DBNull.Value)
				, SqlServerHelper.NewParameter("@database_id", SqlDbType.Int, (databaseId.HasValue) ? (object)databaseId.Value : DBNull.Value)
				, SqlServerHelper.NewParameter("@resource_id", SqlDbType.Int, (resourceId.HasValue) ? (object)resourceId.Value : DBNull.Value)
				, SqlServerHelper.NewParameter("@resource_type", SqlDbType.NVarChar, 256, (resourceType != null) ? resourceType : (object)DBNull.Value)
				))
			{
				while (r.Read())
				{
					AlertThreshold threshold = LoadAlertThreshold(r);
					thresholds.Add(threshold);
				}
			}
			return thresholds;
		}

		/// <summary>
		/// Positional mapping shared with p_GetAlertConfiguration. Columns 2 to 5 are optional and
		/// keep the property's default when NULL. Columns 0, 1 and 6 to 9 are read unguarded, and
		/// the three levels are read as double.
		/// </summary>
		private static AlertThreshold LoadAlertThreshold(SqlDataReader r)
		{
			AlertThreshold threshold = new AlertThreshold();
			threshold.ID = r.GetInt32(0);
			threshold.MetricID = r.GetInt32(1);
			if (!r.IsDBNull(2)) threshold.InstanceID = r.GetInt32(2);
			if (!r.IsDBNull(3)) threshold.DatabaseID = r.GetInt32(3);
			if (!r.IsDBNull(4)) threshold.ResourceID = r.GetInt32(4);
			if (!r.IsDBNull(5)) threshold.ResourceType = r.GetString(5);
			threshold.IsEnabled = r.GetBoolean(6);

			threshold.Critical = r.GetDouble(7);
			threshold.Warning = r.GetDouble(8);
			threshold.Informational = r.GetDouble(9);
			return threshold;
		}
		#endregion Thresholds

		#region Alerts

		public static int p_InsertUpdateInstanceAlert(Alert alert)
		{
			using (ISqlConnection connection = OpenConnection())
			{
				return p_InsertUpdateInstanceAlert(connection, alert);
			}
		}
		public static int p_InsertUpdateInstanceAlert(ISqlConnection connection, Alert alert)
		{
			AlertKey key = alert.Key;
			SqlParameter idOut = SqlServerHelper.NewParameter("@alert_id", SqlDbType.Int, DBNull.Value, ParameterDirection.Output);
			SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_InsertUpdateInstanceAlert"
				, SqlServerHelper.NewParameter("@metric_id", SqlDbType.Int, (int)alert.Metric)
				, SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, alert.Key.InstanceId)
				, SqlServerHelper.NewParameter("@severity", SqlDbType.Int, (int)alert.Severity)
				, SqlServerHelper.NewParameter("@value", SqlDbType.Float, (alert.Value.HasValue) ? (object)alert.Value.Value : DBNull.Value)
				, SqlServerHelper.NewParameter("@job_type", SqlDbType.Int, (int)alert.JobType)
				, idOut);

			// If the procedure leaves @alert_id NULL, the caller gets -1 instead of an id.
			if (idOut.Value == DBNull.Value)
				return -1;
			return (int)idOut.Value;
		}
		public static int p_InsertUpdateInstanceResourceAlert(Alert alert)
		{
			using (ISqlConnection connection = OpenConnection())
			{
				return p_InsertUpdateInstanceResourceAlert(connection, alert);
			}
		}
		/// <summary>
		/// Same pattern as the instance variant, but the key's resource id and resource type are
		/// added. The type is sent without an explicit size.
		/// </summary>
		public static int p_InsertUpdateInstanceResourceAlert(ISqlConnection connection, Alert alert)
		{
			AlertKey key = alert.Key;
			SqlParameter idOut = SqlServerHelper.NewParameter("@alert_id", SqlDbType.Int, DBNull.Value, ParameterDirection.Output);
			SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_InsertUpdateInstanceResourceAlert"
				, SqlServerHelper.NewParameter("@metric_id", SqlDbType.Int, (int)alert.Metric)
				, SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, alert.Key.InstanceId)
				, SqlServerHelper.NewParameter("@resource_id", SqlDbType.Int, alert.Key.ResourceId)
				, SqlServerHelper.NewParameter("@resource_type", SqlDbType.NVarChar, alert.Key.ResourceType)
				, SqlServerHelper.NewParameter("@severity", SqlDbType.Int, (int)alert.Severity)
				, SqlServerHelper.NewParameter("@value", SqlDbType.Float, (alert.Value.HasValue) ? (object)alert.Value.Value : DBNull.Value)
				, SqlServerHelper.NewParameter("@job_type", SqlDbType.Int, (int)alert.JobType)
				, idOut);

			// -1 again means the procedure did not set @alert_id.
			if (idOut.Value == DBNull.Value)
				return -1;
			return (int)idOut.Value;
		}

		public static int p_InsertUpdateDatabaseAlert(Alert alert)
		{
			using (ISqlConnection connection = OpenConnection())
			{
				return p_InsertUpdateDatabaseAlert(connection, alert);
			}
		}
		/// <summary>
		/// Same pattern, but keyed by the alert's DatabaseId instead of its instance id.
		/// </summary>
		public static int p_InsertUpdateDatabaseAlert(ISqlConnection connection, Alert alert)
		{
			AlertKey key = alert.Key;
			SqlParameter idOut = SqlServerHelper.NewParameter("@alert_id", SqlDbType.Int, DBNull.Value, ParameterDirection.Output);
			SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_InsertUpdateDatabaseAlert"
				, SqlServerHelper.NewParameter("@metric_id", SqlDbType.Int, (int)alert.Metric)
				, SqlServerHelper.NewParameter("@database_id", SqlDbType.Int, alert.Key.DatabaseId)
				, SqlServerHelper.NewParameter("@severity", SqlDbType.Int, (int)alert.Severity)
				, SqlServerHelper.NewParameter("@value", SqlDbType.Float, (alert.Value.HasValue) ? (object)alert.Value.Value : DBNull.Value)
				, SqlServerHelper.NewParameter("@job_type", SqlDbType.Int, (int)alert.JobType)
				, idOut);

			if (idOut.Value == DBNull.Value)
				return -1;
			return (int)idOut.Value;
		}

		/// <summary>
		/// Opens a connection and fills both caller-supplied dictionaries in place; nothing is
		/// returned.
		/// </summary>
		public static void p_GetAlertConfiguration(Dictionary<AlertMetrics, AlertDefinition> definitions, Dictionary<AlertKey, List<Alert>> alerts)
		{
			using (ISqlConnection connection = OpenConnection())
			{
				p_GetAlertConfiguration(connection, definitions, alerts);
			}
		}

		public static void p_GetAlertConfiguration(ISqlConnection connection, Dictionary<AlertMetrics, AlertDefinition> definitions, Dictionary<AlertKey, List<Alert>> alerts)
		{
			// The clock and both wait settings are read once, so every alert in this load is
			// measured against the same instant and the same limits.
			DateTime utcNow = DateTime.UtcNow;	// grab once before loading the alerts
			int availabilityDownAlertWaitTime = CoreSettings.AvailabilityDownAlertWaitTime;
			int availabilitySlowAlertWaitTime = CoreSettings.AvailabilitySlowAlertWaitTime;

			using (SqlDataReader r = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetAlertConfiguration"
				, SqlServerHelper.NewParameter("@include_alerts", SqlDbType.Bit, alerts != null)
				))
			{
				// metas
				while (r.Read())
				{
					AlertMetaData meta = LoadAlertMetaData(r);
					// Each metadata row becomes a definition keyed by its id cast to AlertMetrics;
					// thresholds are attached to these in the next result set.
					AlertDefinition def = AlertDefinition.CreateAlertDefinition(meta);
					definitions.Add((AlertMetrics)meta.ID, def);
				}
				// thresholds
				if (r.NextResult())
				{
					// def caches the definition of the previous threshold, so the dictionary is
					// only searched when the metric id changes. After a failed lookup def is null,
					// so the next row looks up again.
					AlertDefinition def = null;
					while (r.Read())
					{
						AlertThreshold threshold = LoadAlertThreshold(r);
						if (def == null
							|| threshold.MetricID != (int)def.Metric)
						{
							if (!definitions.TryGetValue((AlertMetrics)threshold.MetricID, out def))
							{
								// A threshold whose metric has no metadata row is logged and
								// skipped; it does not stop the load.
								_logX.WarnFormat("Threshold missing metadata for metric {0}", threshold.MetricID);
								continue;
							}
						}
						def.AddThreshold(threshold);
					}
					//alerts
					if (r.NextResult())
					{
						while (r.Read())
						{
							Alert alert = LoadAlert(r);

							// Only availability metrics get their IsNotificationQueued recomputed;
							// other metrics keep whatever LoadAlert set. A wait time of zero or
							// less queues the alert at once. Otherwise the elapsed minutes must
							// exceed the wait. With a 5-minute wait, an alert started 7 minutes
							// ago is queued, and one started exactly 5 minutes ago is not.
							switch (alert.Metric)
							{
								case AlertMetrics.InstanceSlow:
									if (availabilitySlowAlertWaitTime <= 0)
										alert.IsNotificationQueued = true;
									else
									{
										TimeSpan downTime = utcNow - alert.UTCStarted;
										alert.IsNotificationQueued = (downTime.TotalMinutes > availabilitySlowAlertWaitTime);
									}
									break;
								// Down, unable-to-monitor and unable-to-monitor-host alerts all
								// share the down wait time instead of the slow one.
								case AlertMetrics.InstanceDown:
								case AlertMetrics.InstanceUnableToMonitor:
								case AlertMetrics.InstanceUnableToMonitorHost:
									if (availabilityDownAlertWaitTime <= 0)
										alert.IsNotificationQueued = true;
									else
									{
										TimeSpan downTime = utcNow - alert.UTCStarted;
										alert.IsNotificationQueued = (downTime.TotalMinutes > availabilityDownAlertWaitTime);
									}
									break;
							}

							AlertKey key = alert.Key;
							List<Alert> current = null;
							// Alerts are grouped by AlertKey. The first alert for a key creates
							// its list, and later ones with an equal key are appended in reader
							// order.
							if (!alerts.TryGetValue(key, out current))
							{
								current = new List<Alert>();
								alerts.Add(key, current);
							}
							current.Add(alert);
						}
					}
				}
			}
		}

		public static List<object[]> p_GetRecommendations(int? instance_id, int type, int? metric_id)
		{
			using (ISqlConnection connection = OpenConnection())
			{
				return p_GetRecommendations(connection, instance_id, type, metric_id);
			}
		}

		/// <summary>
		/// Get a collection of recommendations for instances
		/// if instance_id is null, will attempt to retrieve all instance recommendations for all instances
		/// </summary>
		/// <param name="connection">The connection to use.</param>
		/// <returns></returns>
		public static List<object[]> p_GetRecommendations(ISqlConnection connection, int? instance_id, int type, int? metric_id)
		{
			// The do/while reads the first result set before calling NextResult, so every result
			// set the procedure returns is consumed.
			using (SqlDataReader r = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetRecommendations"
				, SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id == null ? DBNull.Value : (object)instance_id)
				, SqlServerHelper.NewParameter("@type", SqlDbType.Int, type)
				, SqlServerHelper.NewParameter("@metric_id", SqlDbType.Int, metric_id == null ? DBNull.Value : (object)metric_id)
				))
			{
				AlertManager manager = AlertManager.Default;
				List<Object[]> alerts = new List<object[]>();
				do
				{
					while (r.Read())
					{
						// The row width decides the item shape. A 3-column row becomes
						// {AlertMetrics, count, severity}, read by column name. Any other width is
						// loaded as an alert and paired with its definition from
						// AlertManager.Default as {Alert, AlertDefinition}.
						if (r.FieldCount == 3) //we are loading counts
						{
							var alert = new object[3];
							alert[0] = (AlertMetrics)r.ReadColumn<int>("metric_id");
							alert[1] = r.ReadColumn<int>("count");
							alert[2] = r.ReadColumn<int>("severity");
							alerts.Add(alert);
						}
						else //we are loading alerts
						{
							Alert alert = LoadAlert(r);
							AlertDefinition definition = manager[alert.Metric];
							object[] item = new object[] { alert, definition };
							alerts.Add(item);
						}
					}
				} while (r.NextResult());
				return alerts;
			}
		}
		public static List<Alert> p_GetInstanceRecommendations(int instance_id, bool include_cleared_alerts)
		{
			using (ISqlConnection connection = OpenConnection())
			{
				return p_GetInstanceRecommendations(connection, instance_id, include_cleared_alerts);
			}
		}
		/// <summary>
		/// Get a collection of instance recommendations; an exclusive alert replaces the other alerts of its instance.
		/// </summary>
		/// <returns></returns>
		public static List<Alert> p_GetInstanceRecommendations(ISqlConnection connection, int instance_id, bool include_cleared_alerts)
		{
			// An instance_id of 0 is sent as DBNull rather than as the value 0.
			using (SqlDataReader r = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetInstanceRecommendations"
				, SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id != 0 ? (object)instance_id : DBNull.Value)
				, SqlServerHelper.NewParameter("@include_cleared", SqlDbType.Bit, include_cleared_alerts)
			))
			{
				AlertManager manager = AlertManager.Default;
				List<Alert> alerts = new List<Alert>();
				List<Alert> instanceAlerts = new List<Alert>();
				// State for the exclusive rule, applied per contiguous run of rows with the same
				// instance_id. instanceAlerts holds the current instance's non-exclusive alerts
				// until the instance changes. instance_with_exclusive marks an instance whose
				// later rows are skipped. For example, instance 4 with rows A, then exclusive B,
				// then C: A is held, B clears it and goes straight into alerts, and C is skipped.
				int current_instance = 0;
				int instance = 0;
				int instance_with_exclusive = 0;
				
				while (r.Read())
				{
					instance = r.ReadColumn<int>("instance_id");
					if (instance != instance_with_exclusive)// if so we already know these alerts are worthless 
					{
						// When the instance changes, the previous instance's held alerts are kept,
						// since no exclusive alert replaced them.
						if (current_instance != instance)// if this is a new instance we need to add the holding alerts
						{
							alerts.AddRange(instanceAlerts);
							instanceAlerts.Clear();
							current_instance = instance;
						}
						Alert alert = LoadAlert(r);
						AlertDefinition definition = manager[alert.Metric];
						// A metric with no definition is treated as non-exclusive and simply held.
						if (definition != null && definition.MetaData.Exclusive) // if this supports exclusions we can clear instanceAlerts
						{
							instance_with_exclusive = instance;
							instanceAlerts.Clear();
							alerts.Add(alert);//we just need to store this one alert at this point, instanceAlerts is already clear so we don't need to clear instanceAlerts
						}
						else
						{
							instanceAlerts.Add(alert);
						}

					}

				}
				// Flushes the held alerts of the last instance, which no later instance change
				// would otherwise add.
				alerts.AddRange(instanceAlerts);
				return alerts;
			}
		}
		public static Alert p_GetAlert(int alert_id)
		{
			using (ISqlConnection connection = OpenConnection())
			{
				return p_GetAlert(connection, alert_id);
			}
		}
		/// <summary>
		/// Maps only the first row; null is returned when no alert has that id.
		/// </summary>
		public static Alert p_GetAlert(ISqlConnection connection, int alert_id)
		{
			using (SqlDataReader r = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetAlert"
				, SqlServerHelper.NewParameter("@alert_id", SqlDbType.Int, alert_id)
			))
			{
				Alert alert = null;
				if (r.Read())
				{
					alert = LoadAlert(r);
				}
				return alert;
			}
		}

		#endregion Alerts
		#endregion Members
	}
}

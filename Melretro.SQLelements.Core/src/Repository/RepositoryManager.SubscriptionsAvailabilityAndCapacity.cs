/*
 * Wraps stored procedures for alerts, alert subscriptions, user settings, availability history and
 * capacity. Each operation comes as a pair: one overload opens a connection with OpenConnection,
 * delegates, and disposes the connection; the other takes an ISqlConnection so callers can run
 * several calls on one connection. Reads go through SqlServerHelper.ExecuteStoredProcedureQueryR
 * and turn rows into lists, grouped tuples or collection objects built from the reader. Writes go
 * through ExecuteNonQueryStoredProc. The subscription and user-settings writes then update the
 * AlertManager.Default cache, so if the procedure call throws, the cache is left as it was.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core.Alerts;
using Melretro.SQLelements.Core.Enums;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services.Jobs;
using IntUtils = Melretro.SQLelements.Common.Extensions.IntUtils;

#endregion

namespace Melretro.SQLelements.Core.Repository
{
    internal static partial class RepositoryManager
    {
        /// <summary>
        /// Maps the reader's current row into an Alert, so the caller must already have called
        /// Read. The column layout is fixed by ordinal: 0 id, 1 metric, 2–5 key parts, 6 resource
        /// name, 7 severity, 8 started, 9 updated, 10 value, 11 job type, 12 cleared flag, 13
        /// instance name, 14 database name, and an optional 15. Columns 0, 1, 7, 8, 9, 11 and 12
        /// are read with no DBNull check, so a NULL in any of them makes the typed getter throw.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")] // Skip VS code metrics for generated code
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")] // Skip VS code metrics for generated code
        [SuppressMessage("Microsoft.Maintainability", "CA1505:AvoidUnmaintainableCode")] // Skip VS code metrics for generated code
        [SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly")] // Suppress until there is a good way to generate this stuff
        private static Alert LoadAlert(SqlDataReader r)
        {
            Alert a = null;

            // The four nullable columns 2–5 together form the AlertKey, and a NULL in one becomes
            // a null part of the key instead of an error.
            int? ci = r.IsDBNull(2) ? (int?)null : r.GetInt32(2); // ciInstanceId
            int? di = r.IsDBNull(3) ? (int?)null : r.GetInt32(3); // tiDatabaseId
            int? oi = r.IsDBNull(4) ? (int?)null : r.GetInt32(4); // oiObjectId
            string u = r.IsDBNull(5) ? null : r.GetString(5); // userResourceName

            var uak = new AlertKey(ci, di, oi, u);
            // The metric and severity integers are cast straight to their enums, and values that
            // match no defined member pass through unchecked.
            a = new Alert(uak, (AlertMetrics)r.GetInt32(1), (Severity)r.GetInt32(7)); // metric, severity
            a.AlertId = r.GetInt32(0);  // alert_id
            if (!r.IsDBNull(6)) a.ResourceName = r.GetString(6); // resource name
            a.UTCStarted = r.GetDateTime(8); // started
            a.UTCUpdated = r.GetDateTime(9); // updated
            if (!r.IsDBNull(10)) a.Value = r.GetDouble(10); // reported_value
            a.JobType = (JobType)r.GetInt32(11); // job_type
            a.IsCleared = r.GetBoolean(12);
            if (!r.IsDBNull(13)) a.InstanceName = r.GetString(13); // instance name
            if (!r.IsDBNull(14)) a.DatabaseName = r.GetString(14); // database name
            // The FieldCount test lets one loader serve result sets of 15 or 16 columns. When
            // column 15 exists and is non-NULL, it overwrites the name already taken from column
            // 6.
            if (r.FieldCount > 15 && !r.IsDBNull(15)) a.ResourceName = r.GetString(15); // resource name (may differ from the basic selection above)
            return a;
        }

        /// <summary>
        /// Opens its own connection for the call and disposes it once the list has been built.
        /// </summary>
        public static List<AlertBase> p_ClearAlerts(IEnumerable<int> alertids)
        {
            using (ISqlConnection conn = OpenConnection())
                return p_ClearAlerts(conn, alertids);
        }

        /// <summary>
        /// Sends the ids as one XML string and maps each returned row to an AlertBase. For ids 5
        /// and 9 the text is
        /// "&lt;Alerts&gt;&lt;Alert&gt;5&lt;/Alert&gt;&lt;Alert&gt;9&lt;/Alert&gt;&lt;/Alerts&gt;",
        /// and an empty sequence sends "&lt;Alerts&gt;&lt;/Alerts&gt;". The result has one entry
        /// per row the procedure returns, in its order, and is not matched back to the input ids.
        /// </summary>
        public static List<AlertBase> p_ClearAlerts(ISqlConnection connection, IEnumerable<int> alertids)
        {
            StringBuilder alertsXML = new StringBuilder();
            alertsXML.Append("<Alerts>");
            foreach (int alertid in alertids)
                alertsXML.Append("<Alert>").Append(alertid).Append("</Alert>");
            alertsXML.Append("</Alerts>");

            var list_result = new List<AlertBase>();
            // The reader is disposed by the using block after the loop has drained it, so every
            // row must be copied into the list inside the loop.
            using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_ClearAlerts",
                SqlServerHelper.NewParameter("@AlertsXML", SqlDbType.VarChar, alertsXML.ToString())))
                while (reader.Read())
                {
                    int? ci = reader.IsDBNull(2) ? (int?)null : reader.GetInt32(2); // ciInstanceId
                    int? di = reader.IsDBNull(3) ? (int?)null : reader.GetInt32(3); // tiDatabaseId
                    int? oi = reader.IsDBNull(4) ? (int?)null : reader.GetInt32(4); // oiObjectId
                    string u = reader.IsDBNull(5) ? null : reader.GetString(5); // userResourceName

                    var uak = new AlertKey(ci, di, oi, u);
                    // Only the id, metric and key columns 0–5 are read here; the other columns
                    // LoadAlert uses are ignored.
                    AlertBase a = new AlertBase(uak, (AlertMetrics)reader.GetInt32(1), reader.GetInt32(0));  // alert_id and metric
                    list_result.Add(a);
                }
            return list_result;
        }

        public static List<Tuple<int, JobType, List<AlertMetrics>>> p_GetAlertRefreshData(IEnumerable<int> alertids)
        {
            using (ISqlConnection conn = OpenConnection())
                return p_GetAlertRefreshData(conn, alertids);
        }

        /// <summary>
        /// Builds (instance id, job type, metrics) groups from the rows the procedure returns,
        /// using the same XML id format as p_ClearAlerts.
        /// </summary>
        public static List<Tuple<int, JobType, List<AlertMetrics>>> p_GetAlertRefreshData(ISqlConnection connection, IEnumerable<int> alertids)
        {
            StringBuilder alertsXML = new StringBuilder();
            alertsXML.Append("<Alerts>");
            foreach (int alertid in alertids)
                alertsXML.Append("<Alert>").Append(alertid).Append("</Alert>");
            alertsXML.Append("</Alerts>");

            var list_result = new List<Tuple<int, JobType, List<AlertMetrics>>>();
            using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetAlertRefreshData",
                SqlServerHelper.NewParameter("@AlertsXML", SqlDbType.VarChar, alertsXML.ToString())))
            {
                Tuple<int, JobType, List<AlertMetrics>> last_tuple = null;
                // Grouping only merges consecutive rows, so the result depends on the procedure's
                // row order. Rows (1,A,m1), (1,A,m2), (1,B,m1) give two groups: (1,A,[m1,m2]) and
                // (1,B,[m1]). Rows (1,A,m1), (2,A,m1), (1,A,m2) give three groups, with (1,A)
                // appearing twice.
                while (reader.Read())
                    if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                    {
                        int i_instance_id = reader.GetInt32(0);
                        JobType jt_job_type = (JobType)reader.GetInt32(1);
                        // Rows with a NULL instance or job type are skipped by the test above. The
                        // metric column has no such test, so a NULL there throws.
                        AlertMetrics am_metric = (AlertMetrics)reader.GetInt32(2);
                        // A new group starts whenever the instance or the job type differs from
                        // the previous accepted row, and it is added to the result at once so
                        // later rows can append to it.
                        if (last_tuple == null || last_tuple.Item1 != i_instance_id || last_tuple.Item2 != jt_job_type)
                        {
                            last_tuple = new Tuple<int, JobType, List<AlertMetrics>>(i_instance_id, jt_job_type, new List<AlertMetrics>());
                            list_result.Add(last_tuple);
                        }
                        // Contains is a linear scan of the group's list. A metric repeated within
                        // one group is kept only once, in order of first appearance.
                        if (!last_tuple.Item3.Contains(am_metric))
                            last_tuple.Item3.Add(am_metric);
                    }
            }
            return list_result;
        }

        public static void p_InsertUpdateAlertSubscriptions(UserAlertSubscription subscription)
        {
            using (ISqlConnection conn = OpenConnection())
                p_InsertUpdateAlertSubscriptions(conn, subscription);
        }

        public static void p_InsertUpdateAlertSubscriptions(ISqlConnection connection, UserAlertSubscription subscription)
        {
            string instance_xml = null;
            var instanceOptIns = subscription.InstanceOptIns;
            if (instanceOptIns.Count > 0)
            {
                StringBuilder sb = new StringBuilder("<instances>");
                foreach (int id in instanceOptIns.Keys)
                {
                    bool optIn = instanceOptIns[id];
                    // The boolean is written as the literal text true or false rather than through
                    // a culture format.
                    sb.AppendFormat(@"<instance instance_id=""{0}"" opt_in=""{1}"" />", id, optIn ? @"true" : @"false");
                }
                sb.Append("</instances>");
                instance_xml = sb.ToString();
            }
            SqlServerHelper.ExecuteNonQueryStoredProc(connection,
                "p_InsertUpdateAlertSubscription",
                SqlServerHelper.NewParameter("@user_id", SqlDbType.Int, subscription.UserId),
                SqlServerHelper.NewParameter("@opt_in", SqlDbType.Bit, subscription.GetOptIn()),
                SqlServerHelper.NewParameter("@instance_xml", SqlDbType.NVarChar, instance_xml ?? (object)DBNull.Value)
                );
            // A user who is opted in overall, or who has any per-instance override, is cached. A
            // user who is opted out and has no overrides is removed from the cache. This branch
            // runs only after the procedure call returns.
            if (subscription.GetOptIn() || instance_xml != null)
                AlertManager.Default.CacheAlertSubscriptions(subscription);
            else
                AlertManager.Default.DeleteCachedAlertSubscriptions(subscription.UserId);
        }

        public static List<UserAlertSubscription> p_GetAlertSubscriptions(int? user_id)
        {
            using (ISqlConnection conn = OpenConnection())
                return p_GetAlertSubscriptions(conn, user_id);
        }

        /// <summary>
        /// A null user_id is sent as DBNull, and the rows returned are then whatever the procedure
        /// yields for that case. Rows must come grouped by user, with each user's base row (NULL
        /// instance id) first. Rows (u1,NULL,1), (u1,4,0), (u2,NULL,0) give u1 opted in with
        /// override {4:false}, and u2 opted out with no overrides.
        /// </summary>
        public static List<UserAlertSubscription> p_GetAlertSubscriptions(ISqlConnection connection, int? user_id)
        {
            var result = new List<UserAlertSubscription>();

            using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetAlertSubscriptions",
                SqlServerHelper.NewParameter("@user_id", SqlDbType.Int, user_id.HasValue ? user_id.Value : (object)DBNull.Value)
                ))
            {
                UserAlertSubscription last_subscription = null;
                while (reader.Read())
                {
                    // Because the user_id and instance_id are outer joined against preference values, not finding
                    // an entry in the database will result in a row in which the user_id is correctly
                    // populated, but the instance_id is null.  The opt_in value will have been filled in
                    // with the default of 1.
                    int? id = null;
                    // Column 1 is the instance id, and NULL marks the user's base row. Columns 0
                    // and 2 are read unchecked.
                    if (!reader.IsDBNull(1))
                        id = reader.GetInt32(1);
                    int uid = reader.GetInt32(0);
                    bool optIn = reader.GetBoolean(2);
                    // The first row seen for a new user decides whether that user gets an entry.
                    // If that row has an instance id, the row is dropped and last_subscription
                    // still points at the previous user. Every later row for the new user then
                    // takes this branch again, so the user gets no entry at all.
                    if (last_subscription == null || last_subscription.UserId != uid)
                    {
                        if (!id.HasValue)
                        {
                            last_subscription = new UserAlertSubscription(uid, optIn); // If instance_id is null, then populate the base opt_in
                            result.Add(last_subscription);
                        }
                        // A base row that opens a user carries no instance override, so nothing
                        // more is read from it.
                        continue;
                    }
                    // Extra base rows for the current user are ignored, so only the first one sets
                    // the overall opt-in.
                    if (!id.HasValue)
                        continue;

                    // Instance rows are attached to the most recent user entry, which the test
                    // above has already matched on user id.
                    last_subscription.InstanceOptIns.Add(id.Value, optIn);
                }
            }
            return result;
        }

        public static void p_InsertUpdateUserSettings(UserSettings settings)
        {
            using (ISqlConnection conn = OpenConnection())
                p_InsertUpdateUserSettings(conn, settings);
        }

        /// <summary>
        /// Writes the settings first and caches them only afterwards, so a failed write leaves the
        /// cache unchanged.
        /// </summary>
        public static void p_InsertUpdateUserSettings(ISqlConnection connection, UserSettings settings)
        {
            SqlServerHelper.ExecuteNonQueryStoredProc(connection,
                "p_InsertUpdateUserSettings",
                SqlServerHelper.NewParameter("@user_id", SqlDbType.Int, settings.UserId),
                SqlServerHelper.NewParameter("@email_address", SqlDbType.NVarChar, settings.EmailAddress)
            );
            AlertManager.Default.CacheUserSettings(settings);
        }

        public static void p_DeleteUserSettings(int userId)
        {
            using (ISqlConnection conn = OpenConnection())
                p_DeleteUserSettings(conn, userId);
        }

        /// <summary>
        /// Deletes the row, then evicts the user from the cache. If the procedure throws, the
        /// cached settings stay.
        /// </summary>
        public static void p_DeleteUserSettings(ISqlConnection connection, int userId)
        {
            SqlServerHelper.ExecuteNonQueryStoredProc(connection,
                "p_DeleteUserSettings",
                SqlServerHelper.NewParameter("@user_id", SqlDbType.Int, userId)
            );
            AlertManager.Default.DeleteCachedUserSettings(userId);
        }

        public static List<UserSettings> p_GetUserSettings(int? user_id)
        {
            using (ISqlConnection conn = OpenConnection())
                return p_GetUserSettings(conn, user_id);
        }

        /// <summary>
        /// Each row is handed to the UserSettings constructor, which reads the columns it needs
        /// from the reader's current row. When no rows come back, the result is an empty list
        /// rather than null.
        /// </summary>
        public static List<UserSettings> p_GetUserSettings(ISqlConnection connection, int? user_id)
        {
            var result = new List<UserSettings>();
            using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetUserSettings",
                SqlServerHelper.NewParameter("@user_id", SqlDbType.Int, user_id.HasValue ? user_id.Value : (object)DBNull.Value)
                ))
            {
                while (reader.Read())
                    result.Add(new UserSettings(reader));
            }
            return result;
        }

        public static InstanceAvailabilityHistoryAggregates p_GetInstanceAvailabilityHistoryAggregates(int instance_id)
        {
            using (ISqlConnection conn = OpenConnection())
                return p_GetInstanceAvailabilityHistoryAggregates(conn, instance_id);
        }

        /// <summary>
        /// Returns aggregates built from the first row only, or null when the procedure returns no
        /// row. Any further rows are left unread when the reader is disposed.
        /// </summary>
        public static InstanceAvailabilityHistoryAggregates p_GetInstanceAvailabilityHistoryAggregates(ISqlConnection connection, int instance_id)
        {
            using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetInstanceAvailabilityHistoryAggregates",
                SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id)
                ))
            {
                // HasRows is checked only after Read has returned true, so here it is Read alone
                // that separates the null result from a built object.
                if (reader.Read())
                    if (reader.HasRows)
                        return new InstanceAvailabilityHistoryAggregates(reader);
            }
            return null;
        }

        public static InstanceAvailabilityHistoryCollection p_GetInstanceAvailabilityHistory(int instance_id)
        {
            using (ISqlConnection conn = OpenConnection())
                return p_GetInstanceAvailabilityHistory(conn, instance_id);
        }

        /// <summary>
        /// The collection constructor must consume the reader before returning, because the using
        /// block disposes the reader as soon as the return statement completes.
        /// </summary>
        public static InstanceAvailabilityHistoryCollection p_GetInstanceAvailabilityHistory(ISqlConnection connection, int instance_id)
        {
            using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetInstanceAvailabilityHistory",
                SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id)
                ))
            {
                return new InstanceAvailabilityHistoryCollection(reader);
            }
        }

        public static DatabaseAvailabilityHistoryCollection p_GetDatabaseAvailabilityHistory(int database_id)
        {
            using (ISqlConnection conn = OpenConnection())
                return p_GetDatabaseAvailabilityHistory(conn, database_id);
        }

        /// <summary>
        /// Same shape as the instance history read, keyed by database id. The collection must copy
        /// its rows during construction, before the reader is disposed.
        /// </summary>
        public static DatabaseAvailabilityHistoryCollection p_GetDatabaseAvailabilityHistory(ISqlConnection connection, int database_id)
        {
            using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetDatabaseAvailabilityHistory",
                SqlServerHelper.NewParameter("@database_id", SqlDbType.Int, database_id)
                ))
            {
                return new DatabaseAvailabilityHistoryCollection(reader);
            }
        }

        public static void p_UpdateDatabaseDbccCheckDb(int database_id, DateTime last_dbcc_checkdb)
        {
            using (ISqlConnection conn = OpenConnection())
                p_UpdateDatabaseDbccCheckDb(conn, database_id, last_dbcc_checkdb);
        }

        /// <summary>
        /// The timestamp is converted with the ToStoredProcedure extension before it is bound as a
        /// DateTime parameter.
        /// </summary>
        public static void p_UpdateDatabaseDbccCheckDb(ISqlConnection connection, int database_id, DateTime last_dbcc_checkdb)
        {
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_UpdateDatabaseDbccCheckDb",
                SqlServerHelper.NewParameter("@database_id", SqlDbType.Int, database_id),
                SqlServerHelper.NewParameter("@last_dbcc_checkdb", SqlDbType.DateTime, last_dbcc_checkdb.ToStoredProcedure())
                );
        }

        public static void p_UpdateDatabaseAvailability(int database_id, DatabaseAvailability da, DatabaseStatus ds)
        {
            using (ISqlConnection conn = OpenConnection())
                p_UpdateDatabaseAvailability(conn, database_id, da, ds);
        }

        public static void p_UpdateDatabaseAvailability(ISqlConnection connection, int database_id, DatabaseAvailability da, DatabaseStatus ds)
        {
            // Both enums are sent as their integer values, so renumbering their members changes
            // what gets stored and compared in the database.
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_UpdateDatabaseAvailability",
                SqlServerHelper.NewParameter("@database_id", SqlDbType.Int, database_id),
                SqlServerHelper.NewParameter("@availability", SqlDbType.Int, (int)da),
                SqlServerHelper.NewParameter("@status", SqlDbType.Int, (int)ds)
                );
        }

        public static void p_UpdateDatabaseAvailabilityAll(int instance_id, DatabaseAvailability da)
        {
            using (ISqlConnection conn = OpenConnection())
                p_UpdateDatabaseAvailabilityAll(conn, instance_id, da);
        }

        public static void p_UpdateDatabaseAvailabilityAll(ISqlConnection connection, int instance_id, DatabaseAvailability da)
        {
            // Takes an instance id rather than a database id and sends one availability value. It
            // has no status parameter, unlike the per-database update.
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_UpdateDatabaseAvailabilityAll",
                SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id),
                SqlServerHelper.NewParameter("@availability", SqlDbType.Int, (int)da)
                );
        }

        public static void p_InsertUpdateDatabaseCapacity(int database_id, long data_page_count, long log_page_count,
            sbyte data_percent_used, sbyte log_percent_used)
        {
            using (ISqlConnection conn = OpenConnection())
                p_InsertUpdateDatabaseCapacity(conn, -1, database_id, data_page_count, log_page_count, data_percent_used, log_percent_used);
        }

        /// <summary>
        /// Lets the caller name an existing capacity row while this method opens the connection
        /// itself.
        /// </summary>
        public static void p_InsertUpdateDatabaseCapacity(int database_capacity_id, int database_id, long data_page_count, long log_page_count,
            sbyte data_percent_used, sbyte log_percent_used)
        {
            using (ISqlConnection conn = OpenConnection())
                p_InsertUpdateDatabaseCapacity(conn, database_capacity_id, database_id, data_page_count, log_page_count, data_percent_used, log_percent_used);
        }

        /// <summary>
        /// The value -1 acts as a marker for the capacity id and for each percentage, and becomes
        /// DBNull; any other value, including other negatives, is sent unchanged. Because the
        /// percentages are sbyte, callers can pass at most 127 even though the parameters are
        /// TinyInt.
        /// </summary>
        public static void p_InsertUpdateDatabaseCapacity(ISqlConnection connection, int database_capacity_id,
            int database_id, long data_page_count, long log_page_count, sbyte data_percent_used, sbyte log_percent_used)
        {
            // The page counts are long and bound as BigInt, and they have no NULL marker, so every
            // call sends real counts.
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_InsertUpdateDatabaseCapacity",
                SqlServerHelper.NewParameter("@database_capacity_id", SqlDbType.Int,
                    database_capacity_id == -1 ? DBNull.Value : (object)database_capacity_id),
                SqlServerHelper.NewParameter("@database_id", SqlDbType.Int,
                    database_id),
                SqlServerHelper.NewParameter("@data_page_count", SqlDbType.BigInt,
                    data_page_count),
                SqlServerHelper.NewParameter("@log_page_count", SqlDbType.BigInt,
                    log_page_count),
                SqlServerHelper.NewParameter("@data_percent_used", SqlDbType.TinyInt,
                    data_percent_used == -1 ? DBNull.Value : (object)data_percent_used),
                SqlServerHelper.NewParameter("@log_percent_used", SqlDbType.TinyInt,
                    log_percent_used == -1 ? DBNull.Value : (object)log_percent_used)
                );
        }

        /// <summary>
        /// Opens its own connection and returns the collection built from the procedure's result
        /// set.
        /// </summary>
        public static DatabaseCapacityCollection p_GetDatabaseCapacity(int database_id)
        {
            using (ISqlConnection conn = OpenConnection())
                return p_GetDatabaseCapacity(conn, database_id);
        }

        /// <summary>
        /// DatabaseCapacityCollection must read all it needs from the reader inside its
        /// constructor, since the reader is disposed on return.
        /// </summary>
        public static DatabaseCapacityCollection p_GetDatabaseCapacity(ISqlConnection connection, int database_id)
        {
            using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetDatabaseCapacity",
                SqlServerHelper.NewParameter("@database_id", SqlDbType.Int, database_id)
                ))
            {
                return new DatabaseCapacityCollection(reader);
            }
        }

        /// <summary>
        /// Takes the id of a capacity row, not a database id.
        /// </summary>
        public static void p_DeleteDatabaseCapacity(int database_capacity_id)
        {
            using (ISqlConnection conn = OpenConnection())
                p_DeleteDatabaseCapacity(conn, database_capacity_id);
        }

        /// <summary>
        /// Deletes one capacity row by its own id. The cache is not touched here, unlike the
        /// user-settings delete.
        /// </summary>
        public static void p_DeleteDatabaseCapacity(ISqlConnection connection, int database_capacity_id)
        {
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_DeleteDatabaseCapacity",
                SqlServerHelper.NewParameter("@database_capacity_id", SqlDbType.Int, database_capacity_id)
                );
        }

        /// <summary>
        /// Passes -1 as the capacity id, which the worker overload sends as DBNull.
        /// </summary>
        public static void p_InsertUpdateInstanceCapacity(int instance_id, int database_count, long data_page_count, long log_page_count)
        {
            using (ISqlConnection conn = OpenConnection())
                p_InsertUpdateInstanceCapacity(conn, -1, instance_id, database_count, data_page_count, log_page_count);
        }

        /// <summary>
        /// Lets the caller name an existing instance capacity row while this method opens the
        /// connection itself.
        /// </summary>
        public static void p_InsertUpdateInstanceCapacity(int instance_capacity_id, int instance_id, int database_count, long data_page_count, long log_page_count)
        {
            using (ISqlConnection conn = OpenConnection())
                p_InsertUpdateInstanceCapacity(conn, instance_capacity_id, instance_id, database_count, data_page_count, log_page_count);
        }

        /// <summary>
        /// Only the capacity id uses the -1-to-DBNull marker. The database count and page counts
        /// are always sent as given.
        /// </summary>
        public static void p_InsertUpdateInstanceCapacity(ISqlConnection connection, int instance_capacity_id,
            int instance_id, int database_count, long data_page_count, long log_page_count)
        {
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_InsertUpdateInstanceCapacity",
                SqlServerHelper.NewParameter("@instance_capacity_id", SqlDbType.Int,
                    instance_capacity_id == -1 ? DBNull.Value : (object)instance_capacity_id),
                SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int,
                    instance_id),
                SqlServerHelper.NewParameter("@database_count", SqlDbType.Int,
                    database_count),
                SqlServerHelper.NewParameter("@data_page_count", SqlDbType.BigInt,
                    data_page_count),
                SqlServerHelper.NewParameter("@log_page_count", SqlDbType.BigInt,
                    log_page_count)
                );
        }

        /// <summary>
        /// Opens its own connection and returns the collection built from the procedure's result
        /// set.
        /// </summary>
        public static InstanceCapacityCollection p_GetInstanceCapacity(int instance_id)
        {
            using (ISqlConnection conn = OpenConnection())
                return p_GetInstanceCapacity(conn, instance_id);
        }

        /// <summary>
        /// InstanceCapacityCollection is built from the open reader and must finish reading inside
        /// its constructor, before the using block disposes the reader.
        /// </summary>
        public static InstanceCapacityCollection p_GetInstanceCapacity(ISqlConnection connection, int instance_id)
        {
            using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetInstanceCapacity",
                SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id)
                ))
            {
                return new InstanceCapacityCollection(reader);
            }
        }
    }
}

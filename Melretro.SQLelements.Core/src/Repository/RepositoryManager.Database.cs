/*
 * Wraps stored procedures that read, write and remove the stored records of databases, their files
 * and instance configuration settings. Each operation comes as a pair of overloads. The first
 * opens a connection with OpenConnection, passes it to the second and disposes it when done; the
 * second runs on a connection the caller already holds, so several calls can share one connection.
 * Read methods turn a SqlDataReader into a Database or a collection type. Write methods build
 * typed parameters with SqlServerHelper.NewParameter, and the insert-or-update methods return the
 * row id the procedure writes into an output parameter.
 */
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services.Collectors.SQL;
using System.Data;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Extensions;

namespace Melretro.SQLelements.Core.Repository
{
	
	// new repo methods to manage database tables
    internal static partial class RepositoryManager
    {
        /// <summary>
        /// Opens a connection for this one lookup and disposes it as the using block exits, even if
        /// the query throws.
        /// </summary>
        public static Database p_GetDatabase(int database_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetDatabase(connection, database_id);
            }
        }

        /// <summary>
        /// Reads at most one row: the first row becomes a Database, any further rows are left
        /// unread, and null is returned when the procedure yields no row.
        /// </summary>
        public static Database p_GetDatabase(ISqlConnection connection, int database_id)
        {
            using (SqlDataReader r = connection.ExecuteStoredProcedureQueryR(
                    "p_GetDatabase",
                    SqlServerHelper.NewParameter("@database_id", SqlDbType.Int, database_id)
                    ))
            {
                // The Database is built while the reader is still open, because the reader is
                // disposed when the using block ends, so its constructor has to take every value
                // it needs from the current row here.
                if (r.Read() && r.HasRows)
                    return new Database(r);
            }
            // Reached only when no row was read, so callers must expect null for a database_id the
            // procedure does not return.
            return null;
        }

        public static DatabaseCollection p_GetDatabases(int instance_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetDatabases(connection, instance_id);
            }
        }

        /// <summary>
        /// Returns whatever DatabaseCollection builds from the reader; the collection must consume
        /// the rows inside the using block, since the reader is disposed once the return runs.
        /// </summary>
        public static DatabaseCollection p_GetDatabases(ISqlConnection connection, int instance_id)
        {
            using (SqlDataReader r = connection.ExecuteStoredProcedureQueryR(
                    "p_GetDatabases",
                    SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id)
                    ))
            {
                return new DatabaseCollection(r);
            }
        }

        public static void p_DeleteDatabase(int database_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                p_DeleteDatabase(connection, database_id);
            }
        }

        /// <summary>
        /// Runs on the caller's connection and returns nothing, so whether a row was affected is
        /// not reported back here.
        /// </summary>
        public static void p_DeleteDatabase(ISqlConnection connection, int database_id)
        {
            connection.ExecuteNonQueryStoredProc(
                    "p_DeleteDatabase",
                    SqlServerHelper.NewParameter("@database_id", SqlDbType.Int, database_id)
                    );
        }

        public static void p_RemoveDatabase(int database_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                p_RemoveDatabase(connection, database_id);
            }
        }

        /// <summary>
        /// Calls p_RemoveDatabase, a different stored procedure from p_DeleteDatabase that takes
        /// the same single argument; how the two differ is decided in the database, so pick the one
        /// whose procedure does what the change needs.
        /// </summary>
        public static void p_RemoveDatabase(ISqlConnection connection, int database_id)
        {
            connection.ExecuteNonQueryStoredProc(
                    "p_RemoveDatabase",
                    SqlServerHelper.NewParameter("@database_id", SqlDbType.Int, database_id)
                    );
        }


        /// <summary>
        /// Convenience overload that opens and disposes its own connection and passes back the id
        /// from the connection overload.
        /// </summary>
        public static int p_InsertUpdateDatabase(int instance_id, DatabaseFiles_Database db)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_InsertUpdateDatabase(connection, instance_id, db);
            }
        }

        public static int p_InsertUpdateDatabase(ISqlConnection connection, int instance_id, DatabaseFiles_Database db)
        {
            // The output parameter is created before the call and passed as the last argument;
            // once ExecuteNonQueryStoredProc returns, its Value holds what the procedure assigned.
            var database_id = SqlServerHelper.NewParameter("@database_id", SqlDbType.Int, -1, ParameterDirection.Output);
            // Null or empty strings are sent as empty strings. Owner and CollationName are also
            // trimmed, so " sa " becomes "sa", while Name is sent untrimmed. Every date field goes
            // through ToStoredProcedure before it is bound.
            connection.ExecuteNonQueryStoredProc(
                "p_InsertUpdateDatabase",
                SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id),
                SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar, 256, string.IsNullOrEmpty(db.Name) ? "" : db.Name),
                SqlServerHelper.NewParameter("@owner", SqlDbType.NVarChar, 128, string.IsNullOrEmpty(db.Owner) ? "" : db.Owner.Trim()),
                SqlServerHelper.NewParameter("@sql_db_id", SqlDbType.Int, db.SqlDatabaseID),
                SqlServerHelper.NewParameter("@state", SqlDbType.Int, db.State),
                SqlServerHelper.NewParameter("@sysdb", SqlDbType.Bit, db.SystemDatabase),
                SqlServerHelper.NewParameter("@page_count", SqlDbType.BigInt, db.PageCount),
                SqlServerHelper.NewParameter("@create_date", SqlDbType.DateTime, db.CreateDate.ToStoredProcedure()),
                SqlServerHelper.NewParameter("@compatibility_level", SqlDbType.TinyInt, db.CompatibilityLevel),
                SqlServerHelper.NewParameter("@collation_name", SqlDbType.NVarChar, 128, string.IsNullOrEmpty(db.CollationName) ? "" : db.CollationName.Trim()),
                SqlServerHelper.NewParameter("@user_access", SqlDbType.TinyInt, db.UserAccess),
                SqlServerHelper.NewParameter("@is_read_only", SqlDbType.Bit, db.IsReadOnly),
                SqlServerHelper.NewParameter("@is_auto_close_on", SqlDbType.Bit, db.IsAutoCloseOn),
                SqlServerHelper.NewParameter("@is_auto_shrink_on", SqlDbType.Bit, db.IsAutoShrinkOn),
                SqlServerHelper.NewParameter("@is_in_standby", SqlDbType.Bit, db.IsInStandby),
                SqlServerHelper.NewParameter("@is_cleanly_shutdown", SqlDbType.Bit, db.IsCleanlyShutdown),
                SqlServerHelper.NewParameter("@snapshot_isolation_state", SqlDbType.TinyInt, db.SnapshotIsolationState),
                SqlServerHelper.NewParameter("@is_read_committed_snapshot_on", SqlDbType.Bit, db.IsReadCommittedSnapshotOn),
                SqlServerHelper.NewParameter("@recovery_model", SqlDbType.TinyInt, db.RecoveryModel),
                SqlServerHelper.NewParameter("@page_verify_option", SqlDbType.TinyInt, db.PageVerifyOption),
                SqlServerHelper.NewParameter("@is_auto_create_stats_on", SqlDbType.Bit, db.IsAutoCreateStatsOn),
                SqlServerHelper.NewParameter("@is_auto_update_stats_on", SqlDbType.Bit, db.IsAutoUpdateStatsOn),
                SqlServerHelper.NewParameter("@is_auto_update_stats_async_on", SqlDbType.Bit, db.IsAutoUpdateStatsAsyncOn),
                SqlServerHelper.NewParameter("@is_encrypted", SqlDbType.Bit, db.IsEncrypted),
                SqlServerHelper.NewParameter("@last_backup", SqlDbType.DateTime, db.LastBackup.ToStoredProcedure()),
                SqlServerHelper.NewParameter("@last_full_backup", SqlDbType.DateTime, db.LastFullBackup.ToStoredProcedure()),
                SqlServerHelper.NewParameter("@last_diff_backup", SqlDbType.DateTime, db.LastDiffBackup.ToStoredProcedure()),
                SqlServerHelper.NewParameter("@last_log_backup", SqlDbType.DateTime, db.LastLogBackup.ToStoredProcedure()),
                SqlServerHelper.NewParameter("@suspect_page_count", SqlDbType.SmallInt, db.SuspectPageCount),
                SqlServerHelper.NewParameter("@last_dbcc_checkdb", SqlDbType.DateTime, db.LastDbccCheckdb.ToStoredProcedure()),
                database_id);
            // This unboxing cast succeeds only if the procedure left an int in the parameter; a
            // DBNull value there would make it throw InvalidCastException.
            return (int)database_id.Value;
        }


        public static DatabaseFileCollection p_GetDatabaseFiles(int database_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetDatabaseFiles(connection, database_id);
            }
        }


        public static DatabaseFileCollection p_GetDatabaseFiles(ISqlConnection connection, int database_id)
        {
            using (SqlDataReader r = connection.ExecuteStoredProcedureQueryR(
                    "p_GetDatabaseFiles",
                    SqlServerHelper.NewParameter("@database_id", SqlDbType.Int, database_id)
                    ))
            {
                return new DatabaseFileCollection(r);
            }
        }


        public static DatabaseFileCollection p_GetDatabaseFilesByInstance(int instance_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetDatabaseFilesByInstance(connection, instance_id);
            }
        }


        public static DatabaseFileCollection p_GetDatabaseFilesByInstance(ISqlConnection connection, int instance_id)
        {
            using (SqlDataReader r = connection.ExecuteStoredProcedureQueryR(
                    "p_GetDatabaseFilesByInstance",
                    SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id)
                    ))
            {
                return new DatabaseFileCollection(r);
            }
        }


        public static void p_DeleteDatabaseFile(int database_file_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                p_DeleteDatabaseFile(connection, database_file_id);
            }
        }


        public static void p_DeleteDatabaseFile(ISqlConnection connection, int database_file_id)
        {
            connection.ExecuteNonQueryStoredProc(
                    "p_DeleteDatabaseFile",
                    SqlServerHelper.NewParameter("@database_file_id", SqlDbType.Int, database_file_id)
                    );
        }

        public static void p_RemoveDatabaseFile(int database_file_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                p_RemoveDatabaseFile(connection, database_file_id);
            }
        }


        /// <summary>
        /// This is the file-level counterpart of p_RemoveDatabase; what it does beyond
        /// p_DeleteDatabaseFile lies in the stored procedure.
        /// </summary>
        public static void p_RemoveDatabaseFile(ISqlConnection connection, int database_file_id)
        {
            connection.ExecuteNonQueryStoredProc(
                    "p_RemoveDatabaseFile",
                    SqlServerHelper.NewParameter("@database_file_id", SqlDbType.Int, database_file_id)
                    );
        }


        /// <summary>
        /// Convenience overload that passes every argument unchanged to the connection overload and
        /// disposes its connection afterwards.
        /// </summary>
        public static int p_InsertUpdateDatabaseFile(int database_id, string name, string physical_name, int sql_file_id, int sql_file_type, long page_count, byte state, int max_size, int growth, bool is_percent_growth)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_InsertUpdateDatabaseFile(connection, database_id, name, physical_name, sql_file_id, sql_file_type, page_count, state, max_size, growth, is_percent_growth);
            }
        }


        public static int p_InsertUpdateDatabaseFile(ISqlConnection connection, int database_id, string name, string physical_name, int sql_file_id, int sql_file_type, long page_count, byte state, int max_size, int growth, bool is_percent_growth)
        {
            var dbfilemb = SqlServerHelper.NewParameter("@database_file_id", SqlDbType.Int, -1, ParameterDirection.Output);
            connection.ExecuteNonQueryStoredProc(
                "p_InsertUpdateDatabaseFile",
                SqlServerHelper.NewParameter("@database_id", SqlDbType.Int, database_id),
                SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar, 128, string.IsNullOrEmpty(name) ? "" : name),
                SqlServerHelper.NewParameter("@physical_name", SqlDbType.NVarChar, 260, string.IsNullOrEmpty(physical_name) ? "" : physical_name),
                SqlServerHelper.NewParameter("@sql_file_id", SqlDbType.Int, sql_file_id),
                SqlServerHelper.NewParameter("@sql_file_type", SqlDbType.Int, sql_file_type),
                SqlServerHelper.NewParameter("@page_count", SqlDbType.BigInt, page_count),
                SqlServerHelper.NewParameter("@state", SqlDbType.TinyInt, state),
                SqlServerHelper.NewParameter("@max_size", SqlDbType.Int, max_size),
                SqlServerHelper.NewParameter("@growth", SqlDbType.Int, growth),
                SqlServerHelper.NewParameter("@is_percent_growth", SqlDbType.Bit, is_percent_growth),
                dbfilemb);
            // The same unboxing rule as in p_InsertUpdateDatabase applies: the procedure has to
            // leave an int in @database_file_id.
            return (int)dbfilemb.Value;
        }

        // InstanceConfiguration (sp_configure)
        public static void p_InsertUpdateInstanceConfiguration(int instance_id, int configuration_id, string name, int value, int minimum, int maximum, int value_in_use, string description)
        {
            // Opens a connection for a single configuration write and disposes it afterwards.
            using (ISqlConnection connection = OpenConnection())
            {
                p_InsertUpdateInstanceConfiguration(connection, instance_id, configuration_id, name, value, minimum, maximum, value_in_use, description);
            }
        }

        /// <summary>
        /// Unlike the other insert-or-update methods, this one returns no id. A setting is
        /// addressed by the pair instance_id and configuration_id, the same pair
        /// p_DeleteInstanceConfiguration takes. name (NVarChar 35) and description (NVarChar 255)
        /// are turned from null into empty and are trimmed.
        /// </summary>
        public static void p_InsertUpdateInstanceConfiguration(ISqlConnection connection, int instance_id, int configuration_id, string name, int value, int minimum, int maximum, int value_in_use, string description)
        {
            connection.ExecuteNonQueryStoredProc(
                "p_InsertUpdateInstanceConfiguration",
                SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id),
                SqlServerHelper.NewParameter("@configuration_id", SqlDbType.Int, configuration_id),
                SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar, 35, string.IsNullOrEmpty(name) ? "" : name.Trim()),
                SqlServerHelper.NewParameter("@value", SqlDbType.Int, value),
                SqlServerHelper.NewParameter("@minimum", SqlDbType.Int, minimum),
                SqlServerHelper.NewParameter("@maximum", SqlDbType.Int, maximum),
                SqlServerHelper.NewParameter("@value_in_use", SqlDbType.Int, value_in_use),
                SqlServerHelper.NewParameter("@description", SqlDbType.NVarChar, 255, string.IsNullOrEmpty(description) ? "" : description.Trim())
            );
        }


        public static InstanceConfigurationCollection p_GetInstanceConfigurations(int instance_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetInstanceConfigurations(connection, instance_id);
            }
        }

        /// <summary>
        /// Hands the open reader to InstanceConfigurationCollection, which must read all rows
        /// before the using block disposes the reader.
        /// </summary>
        public static InstanceConfigurationCollection p_GetInstanceConfigurations(ISqlConnection connection, int instance_id)
        {
            using (SqlDataReader r = connection.ExecuteStoredProcedureQueryR(
                    "p_GetInstanceConfigurations",
                    SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id)
                    ))
            {
                return new InstanceConfigurationCollection(r);
            }
        }

        public static void p_DeleteInstanceConfiguration(int instance_id, int configuration_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                p_DeleteInstanceConfiguration(connection, instance_id, configuration_id);
            }
        }

        /// <summary>
        /// Removes one setting identified by both instance_id and configuration_id together; this
        /// method cannot delete by either one alone.
        /// </summary>
        public static void p_DeleteInstanceConfiguration(ISqlConnection connection, int instance_id, int configuration_id)
        {
            connection.ExecuteNonQueryStoredProc(
                    "p_DeleteInstanceConfiguration",
                    SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id),
                    SqlServerHelper.NewParameter("@configuration_id", SqlDbType.Int, configuration_id)
                    );
        }
    }
}

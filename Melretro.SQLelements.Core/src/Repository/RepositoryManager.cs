/*
 * Wraps stored procedures for instance hosts, instance settings and health, volumes, mount points
 * and database summaries as static methods on the repository class. Most operations come in pairs.
 * An overload without a connection opens one with OpenConnection, disposes it in a using block,
 * and delegates to the overload that takes an ISqlConnection, so a caller that already holds a
 * connection can run several calls on it. Each connection-taking overload builds typed parameters
 * with SqlServerHelper.NewParameter and runs one procedure, either as a non-query, a scalar read,
 * or a reader handed to a collection constructor. Inserts hand back ids read from output
 * parameters, and the two instance health writes are serialised on the shared Locks.instances
 * object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Core.Repository.Data;

namespace Melretro.SQLelements.Core.Repository
{
    static partial class RepositoryManager
    {
        /// <summary>
        /// Updates the instance host server.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="instance_host_id">The instance host id.</param>
        /// <param name="server_id">The server id.</param>
        public static void p_UpdateInstanceHostServer(ISqlConnection connection, int instance_host_id, int server_id)
        {
            // This operation only exists with a caller-supplied connection, so the caller owns the
            // connection's lifetime. No result or row count is inspected, so an unmatched id only
            // shows up as an error if the procedure raises one.
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_UpdateInstanceHostServer",
                SqlServerHelper.NewParameter("@instance_host_id", SqlDbType.Int, instance_host_id),
                SqlServerHelper.NewParameter("@server_id", SqlDbType.Int, server_id)
            );
        }

        /// <summary>
        /// Inserts the instance host.
        /// </summary>
        /// <param name="instance_id">The instance id.</param>
        /// <param name="name">The name.</param>
        /// <returns>The instance host id.</returns>
        public static int p_InsertInstanceHost(int instance_id, string name)
        {
            // The id is returned from inside the using block, and the block disposes the
            // connection even when the procedure throws.
            using (var connection = OpenConnection())
                return p_InsertInstanceHost(connection, instance_id, name);
        }
        /// <summary>
        /// Does the real work for both overloads on the given connection, so a host insert can
        /// share a connection with other calls.
        /// </summary>
        public static int p_InsertInstanceHost(ISqlConnection connection, int instance_id, string name)
        {
            // Declared with ParameterDirection.Output so the procedure can write the new host id
            // into it. The same object is passed last below and read after execution.
            var instance_host_id = SqlServerHelper.NewParameter("@instance_host_id", SqlDbType.Int,-1, ParameterDirection.Output);
            // The name is normalised before it is sent: null or empty becomes "", and anything
            // else is trimmed. For example, "  HOSTA " is sent as "HOSTA", and a whitespace-only
            // name also ends up as "".
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_InsertInstanceHost",
                SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id),
                SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar, 256, (string.IsNullOrEmpty(name)) ? "" : name.Trim()),
                instance_host_id
            );
            // Reads back the id the procedure wrote. If the output comes back as NULL, Value holds
            // DBNull and this unboxing cast throws InvalidCastException instead of returning.
            return (int)instance_host_id.Value;
        }

        /// <summary>
        /// Updates the clustering state of the instance.
        /// </summary>
        /// <param name="instance_id">The instance id.</param>
        /// <param name="clustered">if set to <c>true</c> [clustered].</param>
        public static void p_UpdateInstanceClustered(int instance_id, bool clustered)
        {
            // Opens a connection just for this one update and disposes it when the call returns or
            // throws.
            using (var connection = OpenConnection())
                p_UpdateInstanceClustered(connection, instance_id, clustered);
        }
        /// <summary>
        /// The flag goes as a Bit parameter, so true and false reach the procedure as 1 and 0.
        /// </summary>
        public static void p_UpdateInstanceClustered(ISqlConnection connection, int instance_id, bool clustered)
        {
            // Writes the value that p_GetInstanceClustered later reads back for the same
            // instance_id.
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_UpdateInstanceClustered",
                SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id),
                SqlServerHelper.NewParameter("@clustered", SqlDbType.Bit, clustered)
            );
        }

        /// <summary>
        /// Updates the collation of the instance.
        /// </summary>
        /// <param name="instance_id">The instance id.</param>
        /// <param name="collation_name">collation name</param>
        public static void p_UpdateInstanceCollation(int instance_id, string collation_name)
        {
            // Connection-per-call wrapper around the overload below.
            using (var connection = OpenConnection())
                p_UpdateInstanceCollation(connection, instance_id, collation_name);
        }
        /// <summary>
        /// Unlike the names in p_InsertInstanceHost and p_InsertUpdateVolume, collation_name is not
        /// trimmed or mapped from null to "". It is passed to NewParameter exactly as given.
        /// </summary>
        public static void p_UpdateInstanceCollation(ISqlConnection connection, int instance_id, string collation_name)
        {
            // Sent as NVarChar with length 128. This is the value p_GetInstanceCollation returns
            // for the instance.
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_UpdateInstanceCollation",
                SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id),
                SqlServerHelper.NewParameter("@collation_name", SqlDbType.NVarChar, 128, collation_name)
            );
        }

        /// <summary>
        /// Updates the case sensitivity of the instance.
        /// </summary>
        /// <param name="instance_id">The instance id.</param>
        /// <param name="case_sensitive">case sensitive</param>
        public static void p_UpdateInstanceCaseSensitive(int instance_id, bool case_sensitive)
        {
            // Connection-per-call wrapper around the overload below.
            using (var connection = OpenConnection())
                p_UpdateInstanceCaseSensitive(connection, instance_id, case_sensitive);
        }
        /// <summary>
        /// Same shape as p_UpdateInstanceClustered: an instance id plus one Bit flag, with nothing
        /// read back.
        /// </summary>
        public static void p_UpdateInstanceCaseSensitive(ISqlConnection connection, int instance_id, bool case_sensitive)
        {
            // The flag goes as a Bit named @case_sensitive. No matching getter appears alongside
            // it here.
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_UpdateInstanceCaseSensitive",
                SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id),
                SqlServerHelper.NewParameter("@case_sensitive", SqlDbType.Bit, case_sensitive)
            );
        }

        /// <summary>
        /// Gets the clustering state of the instance.
        /// </summary>
        /// <param name="instance_id">The instance id.</param>
        public static bool p_GetInstanceClustered(int instance_id)
        {
            // The scalar is returned before the using block disposes the connection, so the value
            // is fully read while the connection is open.
            using (var connection = OpenConnection())
                return p_GetInstanceClustered(connection, instance_id);
        }
        public static bool p_GetInstanceClustered(ISqlConnection connection, int instance_id)
        {
            // Reads the clustering flag stored by p_UpdateInstanceClustered, converting the
            // procedure's scalar result through ExecuteScalarStoredProc<bool>.
            return SqlServerHelper.ExecuteScalarStoredProc<bool>(connection, "p_GetInstanceClustered",
                SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id)
            );
        }

        /// <summary>
        /// Gets the collation of the instance.
        /// </summary>
        /// <param name="instance_id">The instance id.</param>
        public static string p_GetInstanceCollation(int instance_id)
        {
            // Connection-per-call wrapper. The string is returned before the connection is
            // disposed.
            using (var connection = OpenConnection())
                return p_GetInstanceCollation(connection, instance_id);
        }
        public static string p_GetInstanceCollation(ISqlConnection connection, int instance_id)
        {
            // Counterpart of p_UpdateInstanceCollation. The procedure's scalar result is read as a
            // string.
            return SqlServerHelper.ExecuteScalarStoredProc<string>(connection, "p_GetInstanceCollation",
                SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id)
            );
        }

        /// <summary>
        /// Updates the instance availability.
        /// </summary>
        /// <param name="instance_id">The instance id.</param>
        /// <param name="availability">The availability.</param>
        /// <param name="availability_code">The availability_code.</param>
        public static void p_UpdateInstanceAvailability(int instance_id, int availability, int availability_code)
        {
            // Opens its own connection, then takes the lock in the overload below. The connection
            // is therefore opened before the lock is held.
            using (var connection = OpenConnection())
                p_UpdateInstanceAvailability(connection, instance_id, availability, availability_code);
        }
        /// <summary>
        /// Availability and its code travel in the same procedure call, so both values are written
        /// by one execution rather than two.
        /// </summary>
        public static void p_UpdateInstanceAvailability(ISqlConnection connection, int instance_id, int availability, int availability_code)
        {
            // Holds the process-wide Locks.instances monitor for the whole database round trip.
            // This write and p_UpdateInstanceResponseTime therefore never overlap within the
            // process, and other threads taking the lock wait until the procedure returns.
            lock (Locks.instances)
                SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_UpdateInstanceAvailability",
                    SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id),
                    SqlServerHelper.NewParameter("@availability", SqlDbType.Int, availability),
                    SqlServerHelper.NewParameter("@availability_code", SqlDbType.Int, availability_code)
                );
        }

        /// <summary>
        /// Updates the instance response time.
        /// </summary>
        /// <param name="instance_id">The instance id.</param>
        /// <param name="reponseTime">response time</param>
        public static void p_UpdateInstanceResponseTime(int instance_id, long reponseTime)
        {
            // The argument keeps its existing spelling, reponseTime. It is forwarded unchanged and
            // sent as @response_time.
            using (var connection = OpenConnection())
                p_UpdateInstanceResponseTime(connection, instance_id, reponseTime);
        }
        /// <summary>
        /// Same locking pattern as p_UpdateInstanceAvailability, on the caller's connection.
        /// </summary>
        public static void p_UpdateInstanceResponseTime(ISqlConnection connection, int instance_id, long reponseTime)
        {
            // Takes the same Locks.instances monitor as the availability update. The long value is
            // sent as BigInt, so it is not narrowed to 32 bits.
            lock (Locks.instances)
                SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_UpdateInstanceResponseTime",
                    SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id),
                    SqlServerHelper.NewParameter("@response_time", SqlDbType.BigInt, reponseTime)
                );
        }

        /// <summary>
        /// Gets the mount points for a given instance.
        /// </summary>
        /// <param name="instance_id">The instance id.</param>
        /// <returns>A collection of mount points.</returns>
        public static MountPointCollection p_GetMountPoints(int instance_id)
        {
            // Connection-per-call wrapper. The collection is returned after the reader and
            // connection are both disposed.
            using (var connection = OpenConnection())
                return p_GetMountPoints(connection, instance_id);
        }
        /// <summary>
        /// Runs p_GetMountPoints for one instance and materialises the rows into a
        /// MountPointCollection.
        /// </summary>
        public static MountPointCollection p_GetMountPoints(ISqlConnection connection, int instance_id)
        {
            // The reader is disposed as soon as the MountPointCollection constructor returns. The
            // constructor must pull every row it needs while the reader is open, because the
            // collection cannot read from it later.
            using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetMountPoints",
                SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id)
            ))
                return new MountPointCollection(reader);
        }

        /// <summary>
        /// Gets the volumes for a given instance.
        /// </summary>
        /// <param name="instance_id">The instance id.</param>
        /// <returns>A collection of volumes.</returns>
        public static VolumeCollection p_GetVolumes(int instance_id)
        {
            // Connection-per-call wrapper around the instance-scoped volume query.
            using (var connection = OpenConnection())
                return p_GetVolumes(connection, instance_id);
        }
        /// <summary>
        /// Same reader-to-collection pattern as p_GetMountPoints, producing a VolumeCollection.
        /// </summary>
        public static VolumeCollection p_GetVolumes(ISqlConnection connection, int instance_id)
        {
            // The reader lives only until VolumeCollection's constructor finishes, so rows are
            // consumed inside that constructor.
            using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetVolumes",
                SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id)
            ))
                return new VolumeCollection(reader);
        }

        /// <summary>
        /// Looks up volumes by server instead of by instance, passing both server_id and
        /// server_name. Which of the two the procedure filters on is decided inside the procedure.
        /// </summary>
        public static VolumeCollection p_GetVolumesByServerID(int server_id, string server_name)
        {
            // Connection-per-call wrapper around the server-scoped overload.
            using (var connection = OpenConnection())
                return p_GetVolumesByServerID(connection, server_id, server_name);
        }
        /// <summary>
        /// Returns the same VolumeCollection type as p_GetVolumes, so callers can treat both
        /// results alike.
        /// </summary>
        public static VolumeCollection p_GetVolumesByServerID(ISqlConnection connection, int server_id, string server_name)
        {
            // server_name is sent as NVarChar with no explicit length and without the trimming
            // applied in p_InsertUpdateVolume, so it goes through exactly as given.
            using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetVolumesByServerID",
                SqlServerHelper.NewParameter("@server_id", SqlDbType.Int, server_id),
                SqlServerHelper.NewParameter("@server_name", SqlDbType.NVarChar, server_name)
            ))
                return new VolumeCollection(reader);
        }


        /// <summary>
        /// Deletes the volume.
        /// </summary>
        /// <param name="volume_id">The volume id.</param>
        public static void p_DeleteVolume(int volume_id)
        {
            // Connection-per-call wrapper around the delete overload.
            using (var connection = OpenConnection())
                p_DeleteVolume(connection, volume_id);
        }
        /// <summary>
        /// Takes only the volume id. No ownership check against an instance happens on this side.
        /// </summary>
        public static void p_DeleteVolume(ISqlConnection connection, int volume_id)
        {
            // Takes the same single @volume_id as p_RemoveVolume but runs a different procedure.
            // What separates deleting from removing is defined by the two procedures, so callers
            // must choose the one they mean.
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_DeleteVolume",
                SqlServerHelper.NewParameter("@volume_id", SqlDbType.Int, volume_id)
            );
        }

        /// <summary>
        /// Removes the volume.
        /// </summary>
        /// <param name="volume_id">The volume id.</param>
        public static void p_RemoveVolume(int volume_id)
        {
            // Connection-per-call wrapper around the remove overload.
            using (var connection = OpenConnection())
                p_RemoveVolume(connection, volume_id);
        }
        /// <summary>
        /// Same signature as p_DeleteVolume; only the procedure name differs.
        /// </summary>
        public static void p_RemoveVolume(ISqlConnection connection, int volume_id)
        {
            // Runs p_RemoveVolume with the volume id and reads nothing back.
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_RemoveVolume",
                SqlServerHelper.NewParameter("@volume_id", SqlDbType.Int, volume_id)
            );
        }

        /// <summary>
        /// Inserts or updates a volume.
        /// </summary>
        /// <param name="instance_id">The instance id.</param>
        /// <param name="name">The name.</param>
        /// <param name="device_id">The device id.</param>
        /// <param name="drive_letter">The drive letter.</param>
        /// <param name="drive_type">Type of the drive.</param>
        /// <param name="capacity">The capacity.</param>
        /// <param name="free_space">The free space.</param>
        /// <param name="system_name">The system name.</param>
        /// <returns>The volume id.</returns>
        public static int p_InsertUpdateVolume(int instance_id, string name, string device_id, string drive_letter, int drive_type, long capacity, long free_space, string system_name)
        {
            // Opens a connection, forwards every argument unchanged and returns the id from the
            // overload below.
            using (var connection = OpenConnection())
                return p_InsertUpdateVolume(connection,instance_id, name, device_id, drive_letter, drive_type, capacity, free_space, system_name);
        }
        /// <summary>
        /// One call covers both inserting and updating; the procedure decides which applies for the
        /// given values.
        /// </summary>
        public static int p_InsertUpdateVolume(ISqlConnection connection,int instance_id, string name, string device_id, string drive_letter, int drive_type, long capacity, long free_space, string system_name)
        {
            // Output parameter that receives the volume id. It is passed last so the same object
            // can be read after execution.
            var volume_id = SqlServerHelper.NewParameter("@volume_id", SqlDbType.Int,-1, ParameterDirection.Output);
            // Each text field is normalised the same way: null or empty becomes "", otherwise it
            // is trimmed. For example, drive_letter " D: " becomes "D:". Names, device id and
            // system name are declared with length 256 and the drive letter with length 5.
            // drive_type goes as Int, and capacity and free_space go untouched as BigInt.
            SqlServerHelper.ExecuteNonQueryStoredProc(connection,"p_InsertUpdateVolume",
                SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id),
                SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar, 256, (string.IsNullOrEmpty(name)) ? "" : name.Trim()),
                SqlServerHelper.NewParameter("@device_id", SqlDbType.NVarChar, 256, (string.IsNullOrEmpty(device_id)) ? "" : device_id.Trim()),
                SqlServerHelper.NewParameter("@drive_letter", SqlDbType.NVarChar, 5, (string.IsNullOrEmpty(drive_letter)) ? "" : drive_letter.Trim()),
                SqlServerHelper.NewParameter("@drive_type", SqlDbType.Int, drive_type),
                SqlServerHelper.NewParameter("@capacity", SqlDbType.BigInt, capacity),
                SqlServerHelper.NewParameter("@free_space", SqlDbType.BigInt, free_space),
                SqlServerHelper.NewParameter("@system_name", SqlDbType.NVarChar, 256, (string.IsNullOrEmpty(system_name)) ? "" : system_name.Trim()),
                volume_id
            );
            // Returns whatever id the procedure wrote, whether the row was inserted or updated. A
            // NULL output makes this cast throw InvalidCastException.
            return (int)volume_id.Value;
        }

        /// <summary>
        /// Convenience overload for a list of ids. ToDelimitedString joins them with a comma, then
        /// the string overload opens the connection and runs the query.
        /// </summary>
        public static DatabaseSummaryCollection p_GetDatabasesForInstancesByDataSize(int max_count, List<int> instance_ids)
        {
            return p_GetDatabasesForInstancesByDataSize(max_count, instance_ids.ToDelimitedString(","));
        }

        /// <summary>
        /// Takes the ids already as one delimited string and passes it through unchanged, so its
        /// format must be one the procedure can split.
        /// </summary>
        public static DatabaseSummaryCollection p_GetDatabasesForInstancesByDataSize(int max_count, string instance_ids)
        {
            // Connection-per-call wrapper. The summary collection is built before the connection
            // is disposed.
            using (var connection = OpenConnection())
                return p_GetDatabasesForInstancesByDataSize(connection, max_count, instance_ids);
        }
        public static DatabaseSummaryCollection p_GetDatabasesForInstancesByDataSize(ISqlConnection connection, int max_count, string instance_ids)
        {
            // The id string goes as NVarChar with size -1 and max_count as @count. The rows are
            // read into DatabaseSummaryCollection while the reader is still open.
            using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetDatabasesForInstancesByDataSize",
                    SqlServerHelper.NewParameter("@instance_ids", SqlDbType.NVarChar, -1, instance_ids),
                    SqlServerHelper.NewParameter("@count", SqlDbType.Int, max_count)
            ))
                return new DatabaseSummaryCollection(reader);
        }

        /// <summary>
        /// Same list-to-string path as the data-size query, but ranked by log size.
        /// </summary>
        public static DatabaseSummaryCollection p_GetDatabasesForInstancesByLogSize(int max_count, List<int> instance_ids)
        {
            return p_GetDatabasesForInstancesByLogSize(max_count, instance_ids.ToDelimitedString(","));
        }

        /// <summary>
        /// String form of the ids is forwarded unchanged to the connection-taking overload.
        /// </summary>
        public static DatabaseSummaryCollection p_GetDatabasesForInstancesByLogSize(int max_count, string instance_ids)
        {
            using (var connection = OpenConnection())
                return p_GetDatabasesForInstancesByLogSize(connection, max_count, instance_ids);
        }
        /// <summary>
        /// Identical parameters to the data-size query; only the procedure name changes.
        /// </summary>
        public static DatabaseSummaryCollection p_GetDatabasesForInstancesByLogSize(ISqlConnection connection, int max_count, string instance_ids)
        {
            // Both @instance_ids and @count are required by the procedure, and the result shape is
            // the same DatabaseSummaryCollection.
            using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetDatabasesForInstancesByLogSize",
                    SqlServerHelper.NewParameter("@instance_ids", SqlDbType.NVarChar, -1, instance_ids),
                    SqlServerHelper.NewParameter("@count", SqlDbType.Int, max_count)
            ))
                return new DatabaseSummaryCollection(reader);
        }

        /// <summary>
        /// Same list-to-string path as the other summary queries, ranked by activity.
        /// </summary>
        public static DatabaseSummaryCollection p_GetDatabasesForInstancesByActivity(int max_count, List<int> instance_ids)
        {
            return p_GetDatabasesForInstancesByActivity(max_count, instance_ids.ToDelimitedString(","));
        }

        /// <summary>
        /// Connection-per-call wrapper for the activity ranking.
        /// </summary>
        public static DatabaseSummaryCollection p_GetDatabasesForInstancesByActivity(int max_count, string instance_ids)
        {
            using (var connection = OpenConnection())
                return p_GetDatabasesForInstancesByActivity(connection, max_count, instance_ids);
        }
        /// <summary>
        /// Third variant of the summary query, differing only in procedure name.
        /// </summary>
        public static DatabaseSummaryCollection p_GetDatabasesForInstancesByActivity(ISqlConnection connection, int max_count, string instance_ids)
        {
            // The reader is consumed by DatabaseSummaryCollection's constructor before disposal,
            // as with the size rankings.
            using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetDatabasesForInstancesByActivity",
                    SqlServerHelper.NewParameter("@instance_ids", SqlDbType.NVarChar, -1, instance_ids),
                    SqlServerHelper.NewParameter("@count", SqlDbType.Int, max_count)
            ))
                return new DatabaseSummaryCollection(reader);
        }

        /// <summary>
        /// Reuses the comma-joined id string of the summary queries but returns a single count.
        /// </summary>
        public static int p_GetDatabaseCountForInstances(List<int> instance_ids)
        {
            return p_GetDatabaseCountForInstances(instance_ids.ToDelimitedString(","));
        }

        /// <summary>
        /// Connection-per-call wrapper. The count is returned before the connection is disposed.
        /// </summary>
        public static int p_GetDatabaseCountForInstances(string instance_ids)
        {
            using (var connection = OpenConnection())
                return p_GetDatabaseCountForInstances(connection, instance_ids);
        }
        /// <summary>
        /// Runs the count procedure over the delimited ids on the caller's connection.
        /// </summary>
        public static int p_GetDatabaseCountForInstances(ISqlConnection connection, string instance_ids)
        {
            // The scalar result is converted with ExecuteScalarStoredProc<int>. The id string is
            // sent with the same NVarChar size -1 as the summary queries.
            return SqlServerHelper.ExecuteScalarStoredProc<int>(connection, "p_GetDatabaseCountForInstances",
                SqlServerHelper.NewParameter("@instance_ids", SqlDbType.NVarChar, -1, instance_ids)
            );
        }

        /// <summary>
        /// Switches one database's enabled flag, opening a connection for the single call.
        /// </summary>
        public static void p_EnableDatabase(int database_id, bool enabled)
        {
            using (var connection = OpenConnection())
                p_EnableDatabase(connection, database_id, enabled);
        }
        /// <summary>
        /// Sends the flag as a Bit, so true and false reach the procedure as 1 and 0.
        /// </summary>
        public static void p_EnableDatabase(ISqlConnection connection, int database_id, bool enabled)
        {
            // Nothing is read back, so the caller gets no confirmation that a row matched
            // database_id.
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_EnableDatabase",
                SqlServerHelper.NewParameter("@database_id", SqlDbType.Int, database_id),
                SqlServerHelper.NewParameter("@enabled", SqlDbType.Bit, enabled)
            );
        }

        /// <summary>
        /// Gets the databases collection for a given instance for the single instance view.
        /// </summary>
        /// <param name="instance_id">The instance id.</param>
        /// <returns>A collection of databases.</returns>
        public static SingleInstanceViewDatabaseCollection p_GetDatabasesForSingleInstanceView(int instance_id)
        {
            // Connection-per-call wrapper for the single-instance database list.
            using (var connection = OpenConnection())
                return p_GetDatabasesForSingleInstanceView(connection, instance_id);
        }
        /// <summary>
        /// Produces a SingleInstanceViewDatabaseCollection, a separate type from the
        /// DatabaseCollection returned by the top-N queries below.
        /// </summary>
        public static SingleInstanceViewDatabaseCollection p_GetDatabasesForSingleInstanceView(ISqlConnection connection, int instance_id)
        {
            // The reader is disposed once the collection constructor returns, so all rows are read
            // there.
            using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetDatabasesForSingleInstanceView",
                SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id)
            ))
                return new SingleInstanceViewDatabaseCollection(reader);
        }

        /// <summary>
        /// Gets the top databases by size.
        /// </summary>
        /// <param name="count">The count.</param>
        public static DatabaseCollection p_GetTopDatabasesBySize(int count)
        {
            // Connection-per-call wrapper for the global size ranking.
            using (var connection = OpenConnection())
                return p_GetTopDatabasesBySize(connection, count);
        }
        /// <summary>
        /// No instance filter: count is the only input, so the ranking spans whatever the procedure
        /// covers.
        /// </summary>
        public static DatabaseCollection p_GetTopDatabasesBySize(ISqlConnection connection, int count)
        {
            // count is sent as @count. The rows become a DatabaseCollection built while the reader
            // is open.
            using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetTopDatabasesBySize",
                SqlServerHelper.NewParameter("@count", SqlDbType.Int, count)
            ))
                return new DatabaseCollection(reader);
        }

        /// <summary>
        /// Gets the top databases by size for a given instance.
        /// </summary>
        /// <param name="instance_id">The instance id.</param>
        /// <param name="count">The count.</param>
        public static DatabaseCollection p_GetTopDatabasesBySizeForInstance(int instance_id, int count)
        {
            // Connection-per-call wrapper for the instance-scoped size ranking.
            using (var connection = OpenConnection())
                return p_GetTopDatabasesBySizeForInstance(connection, instance_id, count);
        }
        public static DatabaseCollection p_GetTopDatabasesBySizeForInstance(ISqlConnection connection, int instance_id, int count)
        {
            // Instance id and count are both Int parameters. The reader feeds DatabaseCollection
            // before disposal.
            using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetTopDatabasesBySizeForInstance",
                SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id),
                SqlServerHelper.NewParameter("@count", SqlDbType.Int, count)
            ))
                return new DatabaseCollection(reader);
        }

        /// <summary>
        /// Gets the top databases by activity.
        /// </summary>
        /// <param name="count">The count.</param>
        public static DatabaseCollection p_GetTopDatabasesByActivity(int count)
        {
            // Connection-per-call wrapper for the global activity ranking.
            using (var connection = OpenConnection())
                return p_GetTopDatabasesByActivity(connection, count);
        }
        public static DatabaseCollection p_GetTopDatabasesByActivity(ISqlConnection connection, int count)
        {
            // Rows are materialised into DatabaseCollection inside the using block.
            using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetTopDatabasesByActivity",
                SqlServerHelper.NewParameter("@count", SqlDbType.Int, count)
            ))
                return new DatabaseCollection(reader);
        }

        /// <summary>
        /// Gets the top databases by activity for a given instance.
        /// </summary>
        /// <param name="instance_id">The instance id.</param>
        /// <param name="count">The count.</param>
        public static DatabaseCollection p_GetTopDatabasesByActivityForInstance(int instance_id, int count)
        {
            // Connection-per-call wrapper for the instance-scoped activity ranking.
            using (var connection = OpenConnection())
                return p_GetTopDatabasesByActivityForInstance(connection, instance_id, count);
        }
        public static DatabaseCollection p_GetTopDatabasesByActivityForInstance(ISqlConnection connection, int instance_id, int count)
        {
            // Same two Int parameters as p_GetTopDatabasesBySizeForInstance, but a different
            // procedure.
            using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetTopDatabasesByActivityForInstance",
                SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id),
                SqlServerHelper.NewParameter("@count", SqlDbType.Int, count)
            ))
                return new DatabaseCollection(reader);
        }

        /// <summary>
        /// Gets the top databases by growth.
        /// </summary>
        /// <param name="count">The count.</param>
        public static DatabaseCollection p_GetTopDatabasesByGrowth(int count)
        {
            // Connection-per-call wrapper for the global growth ranking.
            using (var connection = OpenConnection())
                return p_GetTopDatabasesByGrowth(connection, count);
        }
        public static DatabaseCollection p_GetTopDatabasesByGrowth(ISqlConnection connection, int count)
        {
            // Rows are read into DatabaseCollection before the reader is disposed.
            using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetTopDatabasesByGrowth",
                SqlServerHelper.NewParameter("@count", SqlDbType.Int, count)
            ))
                return new DatabaseCollection(reader);
        }

        /// <summary>
        /// Gets the top databases by growth for a given instance.
        /// </summary>
        /// <param name="instance_id">The instance id.</param>
        /// <param name="count">The count.</param>
        public static DatabaseCollection p_GetTopDatabasesByGrowthForInstance(int instance_id, int count)
        {
            // Connection-per-call wrapper for the instance-scoped growth ranking.
            using (var connection = OpenConnection())
                return p_GetTopDatabasesByGrowthForInstance(connection, instance_id, count);
        }
        public static DatabaseCollection p_GetTopDatabasesByGrowthForInstance(ISqlConnection connection, int instance_id, int count)
        {
            // Last of the top-N family: an instance id and count go in, and a DatabaseCollection
            // comes out, fully read before the reader closes.
            using (var reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetTopDatabasesByGrowthForInstance",
                SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id),
                SqlServerHelper.NewParameter("@count", SqlDbType.Int, count)
            ))
                return new DatabaseCollection(reader);
        }
    }
}

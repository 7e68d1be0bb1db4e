/*
 * Wraps the repository's stored procedures for database file and volume capacity, volume and
 * network I/O, instance and database performance, raw counter samples, grooming, the license key
 * and discovered domains as static methods on the partial RepositoryManager class. Most procedures
 * get two overloads: one opens its own connection through OpenConnection, disposes it when its
 * using block ends, and forwards to the other, which runs on an ISqlConnection the caller supplies
 * and keeps owning. Read methods pass the SqlDataReader from ExecuteStoredProcedureQueryR straight
 * into a collection or entity constructor before the reader is disposed. Write methods call
 * ExecuteNonQueryStoredProc with typed parameters from SqlServerHelper.NewParameter. Inputs are
 * shaped here before reaching SQL: -1 sentinels become DBNull, strings are trimmed with null
 * mapped to empty, and some unsigned counters are cast to long.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Core.Repository.Data;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core.Enums;
using Melretro.SQLelements.Core.Services.Jobs.Discovery;


namespace Melretro.SQLelements.Core.Repository
{
    internal static partial class RepositoryManager
    {
        #region DatabaseFileCapacity SPs

        #region SP 'p_DeleteInstanceCapacity'

        /// <summary>
        /// Opens a connection that lives only for this one call, so the delete runs alone; use the
        /// connection overload to group it with other calls on the same connection.
        /// </summary>
        public static void p_DeleteInstanceCapacity(int instance_capacity_id)
        {
            using (ISqlConnection connection = OpenConnection()) 
            {
                // The connection overload does the work; this overload only owns the connection's
                // lifetime.
                p_DeleteInstanceCapacity(connection, 
                                         instance_capacity_id);
            }
        }

        /// <summary>
        /// Caller owns the connection: it is neither opened nor disposed here.
        /// </summary>
        public static void p_DeleteInstanceCapacity(ISqlConnection connection,
                                                    int instance_capacity_id)
        {
            // Passes the id as an Int parameter and returns nothing, so a caller cannot tell from
            // here whether any row matched the id.
            SqlServerHelper.ExecuteNonQueryStoredProc(connection,
                                                      "p_DeleteInstanceCapacity",
                                                      new[]
                                                      {
                                                          SqlServerHelper.NewParameter("@instance_capacity_id", SqlDbType.Int, instance_capacity_id),
                                                      });
        }
        #endregion

        #region SP 'p_InsertUpdateDatabaseFileCapacity'

        public static void p_InsertUpdateDatabaseFileCapacity(int database_id, int sql_file_id, long page_count, sbyte percent_used)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                // The literal -1 is the sentinel for "no id"; it must stay -1, because only that
                // exact value is turned into DBNull further down.
                p_InsertUpdateDatabaseFileCapacity(connection,
                                                   -1, database_id, sql_file_id, page_count, percent_used);
            }
        }

        /// <summary>
        /// Takes an explicit capacity id; passing -1 here behaves exactly like the overload without
        /// one, because the same sentinel check applies.
        /// </summary>
        public static void p_InsertUpdateDatabaseFileCapacity(int database_file_capacity_id, int database_id, int sql_file_id, long page_count, sbyte percent_used)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                p_InsertUpdateDatabaseFileCapacity(connection,
                                                   database_file_capacity_id, database_id, sql_file_id, page_count, percent_used);
            }
        }

        /// <summary>
        /// Shared worker for both convenience overloads; it maps two sentinel values to DBNull and
        /// sends the rest as typed parameters.
        /// </summary>
        public static void p_InsertUpdateDatabaseFileCapacity(ISqlConnection connection,
                                                              int database_file_capacity_id, int database_id, int sql_file_id, long page_count, sbyte percent_used)
        {
            // The (object) casts are needed so each conditional has a single type, DBNull or the
            // boxed number. Example: database_file_capacity_id -1 sends NULL and 42 sends 42;
            // percent_used -1 sends NULL and 73 sends 73. page_count is a long and maps to BigInt
            // unchanged.
            SqlServerHelper.ExecuteNonQueryStoredProc(connection,
                                                      "p_InsertUpdateDatabaseFileCapacity",
                                                      new[]
                                                      {
                                                          SqlServerHelper.NewParameter("@database_file_capacity_id", SqlDbType    .Int,      database_file_capacity_id == -1 ? DBNull.Value : (object)database_file_capacity_id),
                                                          SqlServerHelper.NewParameter("@database_id",               SqlDbType    .Int,      database_id),
                                                          SqlServerHelper.NewParameter("@sql_file_id",               SqlDbType    .Int,      sql_file_id),
                                                          SqlServerHelper.NewParameter("@page_count",                SqlDbType    .BigInt,   page_count),
                                                          SqlServerHelper.NewParameter("@percent_used",              SqlDbType    .TinyInt,        percent_used == -1 ? DBNull.Value : (object)percent_used),
                                                      });
        }
        #endregion

        #region SP 'p_GetDatabaseFileCapacity'

        /// <summary>
        /// Returns every row the procedure yields for one database file, wrapped in a
        /// DatabaseFileCapacityCollection.
        /// </summary>
        public static DatabaseFileCapacityCollection p_GetDatabaseFileCapacity(int database_file_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                // The return happens inside the using block, so the connection is disposed only
                // after the collection has been fully built.
                return p_GetDatabaseFileCapacity(connection,
                                                 database_file_id);
            }
        }

        /// <summary>
        /// The collection constructor must consume every row it needs while it runs, because the
        /// reader is disposed as soon as this method returns; the connection stays open for the
        /// caller.
        /// </summary>
        public static DatabaseFileCapacityCollection p_GetDatabaseFileCapacity(ISqlConnection connection, int database_file_id)
        {
            // The using statement has no braces: its body is the single return, so reader disposal
            // happens right after construction.
            using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection,
                                                      "p_GetDatabaseFileCapacity",
                                                      new[]
                                                      {
                                                          SqlServerHelper.NewParameter("@database_file_id",               SqlDbType    .Int,      database_file_id),
                                                      }))
                return new DatabaseFileCapacityCollection(reader);
        }
        #endregion

        #region SP 'p_DeleteDatabaseFileCapacity'

        /// <summary>
        /// Deletes one capacity row by its key on a connection opened just for this call.
        /// </summary>
        public static void p_DeleteDatabaseFileCapacity(int database_file_capacity_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                p_DeleteDatabaseFileCapacity(connection,
                                             database_file_capacity_id);
            }
        }

        /// <summary>
        /// Same delete on the caller's connection, which stays open afterwards.
        /// </summary>
        public static void p_DeleteDatabaseFileCapacity(ISqlConnection connection,
                                                        int database_file_capacity_id)
        {
            SqlServerHelper.ExecuteNonQueryStoredProc(connection,
                                                      "p_DeleteDatabaseFileCapacity",
                                                      new[]
                                                      {
                                                          SqlServerHelper.NewParameter("@database_file_capacity_id", SqlDbType.Int, database_file_capacity_id),
                                                      });
        }
        #endregion

        #endregion

        #region Volume Capacity SPs

        #region SP 'p_GetVolumeCapacityHistory'

        /// <summary>
        /// Loads the capacity history of one volume on a short-lived connection.
        /// </summary>
        public static VolumeCapacityHistoryCollection p_GetVolumeCapacityHistory(int    volume_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetVolumeCapacityHistory(connection,
                                                  volume_id);
            }
        }

        /// <summary>
        /// The history collection reads its rows from the reader during construction; the reader is
        /// closed on return, the connection is not.
        /// </summary>
        public static VolumeCapacityHistoryCollection p_GetVolumeCapacityHistory(ISqlConnection connection, int volume_id)
        {
            using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection,
                                                                                       "p_GetVolumeCapacityHistory",
                                                                                       new[]
                                                      {
                                                          SqlServerHelper.NewParameter("@volume_id",                   SqlDbType.Int,  volume_id),
                                                      }))
                return new VolumeCapacityHistoryCollection(reader);
        }
        #endregion

        #endregion

        #region Dashboard SPs

        #region SP 'p_GetDashboardInstances'

        /// <summary>
        /// Dashboard listing; the procedure takes no parameters, so every call returns the full set
        /// it selects.
        /// </summary>
        public static DashboardInstanceCollection p_GetDashboardInstances()
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetDashboardInstances(connection);
            }
        }

        /// <summary>
        /// Calls the parameterless ExecuteStoredProcedureQueryR overload, since the procedure needs
        /// no arguments.
        /// </summary>
        public static DashboardInstanceCollection p_GetDashboardInstances(ISqlConnection connection)
        {
            // Reader disposal follows construction, so DashboardInstanceCollection must finish
            // reading inside its constructor.
            using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection,
                                                                                       "p_GetDashboardInstances"))
                return new DashboardInstanceCollection(reader);
        }
        #endregion

        #endregion

        #region InstanceView SPs

        #region SP 'p_GetInstanceViewInstances'

        /// <summary>
        /// Instance-view listing on its own connection; like the dashboard call, it takes no input.
        /// </summary>
        public static InstanceViewInstanceCollection p_GetInstanceViewInstances()
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetInstanceViewInstances(connection);
            }
        }

        /// <summary>
        /// Builds the collection from every row before the reader is closed; the caller keeps the
        /// connection.
        /// </summary>
        public static InstanceViewInstanceCollection p_GetInstanceViewInstances(ISqlConnection connection)
        {
            using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection,
                                                                                       "p_GetInstanceViewInstances"))
                return new InstanceViewInstanceCollection(reader);
        }
        #endregion

        #endregion

        #region VolumeIO SPs

        #region SP 'p_GetVolumeIoHistory'

        /// <summary>
        /// Loads the I/O history of one volume on a short-lived connection.
        /// </summary>
        public static VolumeIoHistoryCollection p_GetVolumeIoHistory(int volume_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetVolumeIoHistory(connection,
                                            volume_id);
            }
        }

        /// <summary>
        /// Runs the history query on the caller's connection and builds the collection from the
        /// reader before disposing it.
        /// </summary>
        public static VolumeIoHistoryCollection p_GetVolumeIoHistory(ISqlConnection connection, int volume_id)
        {
            using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection,
                                                                                       "p_GetVolumeIoHistory",
                                                                                       new[]
                                                      {
                                                          SqlServerHelper.NewParameter("@volume_id",                   SqlDbType.Int,  volume_id),
                                                      }))
                return new VolumeIoHistoryCollection(reader);
        }
        #endregion

        #region SP 'p_UpdateVolumeIo'

        /// <summary>
        /// Records one I/O sample for a volume; reads and writes arrive as uint, and queue length
        /// and disk-time percentages as ulong.
        /// </summary>
        public static void p_UpdateVolumeIo(int volume_id, uint reads_per_sec, uint writes_per_sec, ulong avg_queue_length, ulong percent_disk_time, ulong percent_idle_time)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                p_UpdateVolumeIo(connection,
                                 volume_id, reads_per_sec, writes_per_sec, avg_queue_length, percent_disk_time, percent_idle_time);
            }
        }

        /// <summary>
        /// Each value goes out as a typed parameter; only percent_idle_time is range-checked here.
        /// </summary>
        public static void p_UpdateVolumeIo(ISqlConnection connection,
                                            int volume_id, uint reads_per_sec, uint writes_per_sec, ulong avg_queue_length, ulong percent_disk_time, ulong percent_idle_time)
        {
            // uint reads and writes always fit a BigInt. The ulong figures go out as Decimal,
            // which can hold any ulong without cast or overflow. percent_idle_time is clamped to
            // 100 (a sampled 137 is stored as 100, 58 stays 58); percent_disk_time is passed
            // unclamped.
            SqlServerHelper.ExecuteNonQueryStoredProc(connection,
                                                      "p_UpdateVolumeIo",
                                                      new[]
                                                      {
                                                          SqlServerHelper.NewParameter("@volume_id",                 SqlDbType.Int,      volume_id),
                                                          SqlServerHelper.NewParameter("@reads_per_sec",             SqlDbType.BigInt,   reads_per_sec),
                                                          SqlServerHelper.NewParameter("@writes_per_sec",            SqlDbType.BigInt,   writes_per_sec), 
                                                          SqlServerHelper.NewParameter("@avg_queue_length",          SqlDbType.Decimal,  avg_queue_length),
                                                          SqlServerHelper.NewParameter("@percent_disk_time",         SqlDbType.Decimal,  percent_disk_time),
                                                          SqlServerHelper.NewParameter("@percent_idle_time",         SqlDbType.Decimal,  percent_idle_time > 100 ? 100 : percent_idle_time),
                                                      });
        }
        #endregion

        #endregion

        #region NetworkAdapter SPs

        #region SP 'p_GetNetworkAdapters'

        /// <summary>
        /// Lists the network adapters of a server, looked up by server_id.
        /// </summary>
        public static NetworkAdapterCollection p_GetNetworkAdapters(int    server_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetNetworkAdapters(connection,
                                            server_id);
            }
        }

        /// <summary>
        /// Same lookup on the caller's connection; NetworkAdapterCollection consumes the reader
        /// before it is disposed.
        /// </summary>
        public static NetworkAdapterCollection p_GetNetworkAdapters(ISqlConnection connection, int server_id)
        {
            using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection,
                                                                                       "p_GetNetworkAdapters",
                                                                                       new[]
                                                      {
                                                          SqlServerHelper.NewParameter("@server_id",                   SqlDbType.Int,  server_id),
                                                      }))
                return new NetworkAdapterCollection(reader);
        }
        #endregion

        #region SP 'p_GetNetworkAdaptersByInstance'

        /// <summary>
        /// Lists network adapters by instance instead of by server; the result type matches
        /// p_GetNetworkAdapters.
        /// </summary>
        public static NetworkAdapterCollection p_GetNetworkAdaptersByInstance(int    instance_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetNetworkAdaptersByInstance(connection,
                                                      instance_id);
            }
        }

        /// <summary>
        /// Runs on the caller's connection; the reader is closed on return, the connection is not.
        /// </summary>
        public static NetworkAdapterCollection p_GetNetworkAdaptersByInstance(ISqlConnection connection, int instance_id)
        {
            using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection,
                                                                                       "p_GetNetworkAdaptersByInstance",
                                                                                       new[]
                                                      {
                                                          SqlServerHelper.NewParameter("@instance_id",                   SqlDbType.Int,  instance_id),
                                                      }))
                return new NetworkAdapterCollection(reader);
        }
        #endregion

        #region SP 'p_DeleteNetworkAdapter'

        /// <summary>
        /// Calls p_DeleteNetworkAdapter; p_RemoveNetworkAdapter takes the same single id but runs a
        /// different procedure, so pick the one whose database-side behavior is wanted.
        /// </summary>
        public static void p_DeleteNetworkAdapter(int network_adapter_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                p_DeleteNetworkAdapter(connection,
                                       network_adapter_id);
            }
        }

        /// <summary>
        /// Deletes by network_adapter_id on the caller's connection, which stays open.
        /// </summary>
        public static void p_DeleteNetworkAdapter(ISqlConnection connection,
                                                  int network_adapter_id)
        {
            SqlServerHelper.ExecuteNonQueryStoredProc(connection,
                                                      "p_DeleteNetworkAdapter",
                                                      new[]
                                                      {
                                                          SqlServerHelper.NewParameter("@network_adapter_id", SqlDbType.Int, network_adapter_id),
                                                      });
        }
        #endregion

        #region SP 'p_RemoveNetworkAdapter'

        /// <summary>
        /// Calls p_RemoveNetworkAdapter with the adapter id, on a connection opened only for this
        /// call.
        /// </summary>
        public static void p_RemoveNetworkAdapter(int network_adapter_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                p_RemoveNetworkAdapter(connection,
                                       network_adapter_id);
            }
        }

        /// <summary>
        /// Same signature as p_DeleteNetworkAdapter; only the procedure name differs.
        /// </summary>
        public static void p_RemoveNetworkAdapter(ISqlConnection connection,
                                                  int network_adapter_id)
        {
            SqlServerHelper.ExecuteNonQueryStoredProc(connection,
                                                      "p_RemoveNetworkAdapter",
                                                      new[]
                                                      {
                                                          SqlServerHelper.NewParameter("@network_adapter_id", SqlDbType.Int, network_adapter_id),
                                                      });
        }
        #endregion

        #region SP 'p_InsertUpdateNetworkAdapter'

        /// <summary>
        /// Inserts or updates an adapter for an instance and returns the adapter id the procedure
        /// reports.
        /// </summary>
        public static int p_InsertUpdateNetworkAdapter(int instance_id, string name, string ipAddresses)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_InsertUpdateNetworkAdapter(connection,
                                                    instance_id, name, ipAddresses);
            }
        }

        /// <summary>
        /// The output parameter is created before execution so the same object can be read back
        /// afterwards.
        /// </summary>
        public static int p_InsertUpdateNetworkAdapter(ISqlConnection connection,
                                                       int instance_id, string name, string ipAddresses)
        {
            // Starts at -1 with direction Output; the procedure is expected to set it, and that
            // value is what is returned.
            var param_network_adapter_id        = SqlServerHelper.NewParameter("@network_adapter_id",         SqlDbType.Int,      -1, ParameterDirection.Output);

            // Null or empty strings become "", and others are trimmed: "  Adapter 1 " is sent as
            // "Adapter 1", and an all-space name trims to "". @name is declared with size 256;
            // @ip_addresses uses size -1, the SqlParameter size that means nvarchar(max).
            SqlServerHelper.ExecuteNonQueryStoredProc(connection,
                                                      "p_InsertUpdateNetworkAdapter",
                                                      new[]
                                                      {
                                                          SqlServerHelper.NewParameter("@instance_id",               SqlDbType.Int,      instance_id),
                                                          SqlServerHelper.NewParameter("@name",                      SqlDbType.NVarChar, 256, string.IsNullOrEmpty(name)        ? "" : name.Trim()),
                                                          SqlServerHelper.NewParameter("@ip_addresses",              SqlDbType.NVarChar, -1, string.IsNullOrEmpty(ipAddresses)  ? "" : ipAddresses.Trim()),

                                                          param_network_adapter_id
                                                      });

            // Reads the output value only after execution. The cast requires the procedure to
            // leave an int there; a DBNull value would make it throw InvalidCastException.
            return (int)param_network_adapter_id.Value;
        }
        #endregion

        #region SP 'p_GetNetworkIoHistory'

        /// <summary>
        /// Loads the I/O history of one adapter, keyed by network_adapter_id, on a short-lived
        /// connection.
        /// </summary>
        public static NetworkIoHistoryCollection p_GetNetworkIoHistory(int    network_adapter_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetNetworkIoHistory(connection,
                                             network_adapter_id);
            }
        }

        /// <summary>
        /// The collection builds itself from the reader during construction; the caller keeps the
        /// connection.
        /// </summary>
        public static NetworkIoHistoryCollection p_GetNetworkIoHistory(ISqlConnection connection, int network_adapter_id)
        {
            using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection,
                                                                                       "p_GetNetworkIoHistory",
                                                                                       new[]
                                                      {
                                                          SqlServerHelper.NewParameter("@network_adapter_id",                   SqlDbType.Int,  network_adapter_id),
                                                      }))
                return new NetworkIoHistoryCollection(reader);
        }
        #endregion

        #region SP 'p_UpdateNetworkIo'

        /// <summary>
        /// Records one throughput sample for an adapter; all four counters arrive as ulong.
        /// </summary>
        public static void p_UpdateNetworkIo(int network_adapter_id, ulong bytes_sent_per_sec, ulong bytes_rec_per_sec, ulong packets_sent_per_sec, ulong packets_rec_per_sec)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                p_UpdateNetworkIo(connection,
                                  network_adapter_id, bytes_sent_per_sec, bytes_rec_per_sec, packets_sent_per_sec, packets_rec_per_sec);
            }
        }

        /// <summary>
        /// Casts each ulong counter to long for its BigInt parameter.
        /// </summary>
        public static void p_UpdateNetworkIo(ISqlConnection connection,
                                             int network_adapter_id, ulong bytes_sent_per_sec, ulong bytes_rec_per_sec, ulong packets_sent_per_sec, ulong packets_rec_per_sec)
        {
            // The (long) casts are needed because BigInt is signed. Without checked arithmetic a
            // value above long.MaxValue becomes negative: 9223372036854775808 is sent as
            // -9223372036854775808. Counters at or below long.MaxValue pass unchanged.
            SqlServerHelper.ExecuteNonQueryStoredProc(connection,
                                                      "p_UpdateNetworkIo",
                                                      new[]
                                                      {
                                                          SqlServerHelper.NewParameter("@network_adapter_id",        SqlDbType.Int,      network_adapter_id),
                                                          SqlServerHelper.NewParameter("@bytes_sent_per_sec",        SqlDbType.BigInt,   (long)bytes_sent_per_sec),
                                                          SqlServerHelper.NewParameter("@bytes_rec_per_sec",         SqlDbType.BigInt,   (long)bytes_rec_per_sec),
                                                          SqlServerHelper.NewParameter("@packets_sent_per_sec",      SqlDbType.BigInt,   (long)packets_sent_per_sec), 
                                                          SqlServerHelper.NewParameter("@packets_rec_per_sec",       SqlDbType.BigInt,   (long)packets_rec_per_sec),
                                                      });
        }
        #endregion

        #endregion

        #region InstancePerformanceHistory SPs

        #region SP 'p_GetInstancePerformanceHistory'

        /// <summary>
        /// Loads the performance history of one instance on a short-lived connection.
        /// </summary>
        public static InstancePerformanceHistoryCollection p_GetInstancePerformanceHistory(int    instance_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetInstancePerformanceHistory(connection,
                                                       instance_id);
            }
        }

        /// <summary>
        /// Builds InstancePerformanceHistoryCollection from the reader before it is disposed; the
        /// caller keeps the connection.
        /// </summary>
        public static InstancePerformanceHistoryCollection p_GetInstancePerformanceHistory(ISqlConnection connection, int instance_id)
        {
            using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection,
                                                                                       "p_GetInstancePerformanceHistory",
                                                                                       new[]
                                                      {
                                                          SqlServerHelper.NewParameter("@instance_id",                   SqlDbType.Int,  instance_id),
                                                      }))
                return new InstancePerformanceHistoryCollection(reader);
        }
        #endregion

        #region SP 'p_UpdateInstancePerformance'

        /// <summary>
        /// Records one instance sample. The C# types already match the SQL types, so no conversion
        /// or clamping happens here.
        /// </summary>
        public static void p_UpdateInstancePerformance(int instance_id, int percent_processor_time, int percent_memory, short user_connections, long logins_per_sec, long logouts_per_sec, long transactions)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                p_UpdateInstancePerformance(connection,
                                            instance_id, percent_processor_time, percent_memory, user_connections, logins_per_sec, logouts_per_sec, transactions);
            }
        }

        /// <summary>
        /// Caller's connection variant; the percentages are sent as given, with no range check.
        /// </summary>
        public static void p_UpdateInstancePerformance(ISqlConnection connection,
                                                       int instance_id, int percent_processor_time, int percent_memory, short user_connections, long logins_per_sec, long logouts_per_sec, long transactions)
        {
            // user_connections is a short so it fits SmallInt exactly; the per-second counters and
            // transactions are long, matching BigInt.
            SqlServerHelper.ExecuteNonQueryStoredProc(connection,
                                                      "p_UpdateInstancePerformance",
                                                      new[]
                                                      {
                                                          SqlServerHelper.NewParameter("@instance_id",               SqlDbType.Int,      instance_id),
                                                          SqlServerHelper.NewParameter("@percent_processor_time",    SqlDbType.Int,      percent_processor_time),
                                                          SqlServerHelper.NewParameter("@percent_memory",            SqlDbType.Int,      percent_memory),
                                                          SqlServerHelper.NewParameter("@user_connections",          SqlDbType.SmallInt, user_connections), 
                                                          SqlServerHelper.NewParameter("@logins_per_sec",            SqlDbType.BigInt,   logins_per_sec),
                                                          SqlServerHelper.NewParameter("@logouts_per_sec",           SqlDbType.BigInt,   logouts_per_sec),
                                                          SqlServerHelper.NewParameter("@transactions",              SqlDbType.BigInt,   transactions),
                                                      });
        }
        #endregion

        #endregion

        #region DatabasePerformanceHistory SPs

        #region SP 'p_GetDatabasePerformanceHistory'

        /// <summary>
        /// Loads the performance history of one database on a short-lived connection.
        /// </summary>
        public static DatabasePerformanceHistoryCollection p_GetDatabasePerformanceHistory(int    database_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetDatabasePerformanceHistory(connection,
                                                       database_id);
            }
        }

        /// <summary>
        /// Reader-to-collection step on the caller's connection; the reader closes on return.
        /// </summary>
        public static DatabasePerformanceHistoryCollection p_GetDatabasePerformanceHistory(ISqlConnection connection, int database_id)
        {
            using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection,
                                                                                       "p_GetDatabasePerformanceHistory",
                                                                                       new[]
                                                      {
                                                          SqlServerHelper.NewParameter("@database_id",                   SqlDbType.Int,  database_id),
                                                      }))
                return new DatabasePerformanceHistoryCollection(reader);
        }
        #endregion

        #region SP 'p_UpdateDatabasePerformance'

        /// <summary>
        /// Stores a transactions-per-second figure for one database.
        /// </summary>
        public static void p_UpdateDatabasePerformance(int database_id, long transactions_per_sec)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                p_UpdateDatabasePerformance(connection,
                                            database_id, transactions_per_sec);
            }
        }

        /// <summary>
        /// Sends the database id and a BigInt rate on the caller's connection; nothing is returned.
        /// </summary>
        public static void p_UpdateDatabasePerformance(ISqlConnection connection,
                                                       int database_id, long transactions_per_sec)
        {
            SqlServerHelper.ExecuteNonQueryStoredProc(connection,
                                                      "p_UpdateDatabasePerformance",
                                                      new[]
                                                      {
                                                          SqlServerHelper.NewParameter("@database_id",               SqlDbType.Int,      database_id),
                                                          SqlServerHelper.NewParameter("@transactions_per_sec",      SqlDbType.BigInt,   transactions_per_sec)
                                                      });
        }
        #endregion

        #endregion

        #region RawPerformance Data SPs

        #region SP 'p_GetRawPerformanceData'

        /// <summary>
        /// Loads the stored raw counter samples of one instance.
        /// </summary>
        public static RawPerformanceCounterCollection p_GetRawPerformanceData(int    instance_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetRawPerformanceData(connection,
                                               instance_id);
            }
        }

        /// <summary>
        /// RawPerformanceCounterCollection must read all rows while constructing, since the reader
        /// is closed on return.
        /// </summary>
        public static RawPerformanceCounterCollection p_GetRawPerformanceData(ISqlConnection connection, int instance_id)
        {
            using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection,
                                                                                       "p_GetRawPerformanceData",
                                                                                       new[]
                                                      {
                                                          SqlServerHelper.NewParameter("@instance_id",                   SqlDbType.Int,  instance_id),
                                                      }))
                return new RawPerformanceCounterCollection(reader);
        }
        #endregion

        #region SP 'p_InsertUpdateRawPerformanceData'

        /// <summary>
        /// Stores one raw counter sample for an instance, metric and object, and returns the row id
        /// the procedure reports.
        /// </summary>
        public static int p_InsertUpdateRawPerformanceData(          int instance_id,                                PerformanceMetric metric, int object_id, ulong value, ulong timestamp)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_InsertUpdateRawPerformanceData(connection,
                                                        instance_id, metric, object_id, value, timestamp);
            }
        }

        /// <summary>
        /// Takes value and timestamp as ulong, sends them as signed BigInt, and reads back an Int
        /// output id.
        /// </summary>
        public static int p_InsertUpdateRawPerformanceData(ISqlConnection connection,
                                                           int instance_id, PerformanceMetric metric, int object_id, ulong value, ulong timestamp)
        {
            // Output parameter seeded with -1; its post-execution value is the method's return
            // value.
            var param_raw_performance_data_id   = SqlServerHelper.NewParameter("@raw_performance_data_id",   SqlDbType.Int,      -1, ParameterDirection.Output);

            // metric goes out for the Int parameter @metric_id. value and timestamp use the same
            // (long) narrowing as the network counters, so a ulong above long.MaxValue arrives
            // negative unless checked arithmetic is on.
            SqlServerHelper.ExecuteNonQueryStoredProc(connection,
                                                      "p_InsertUpdateRawPerformanceData",
                                                      new[]
                                                      {
                                                          SqlServerHelper.NewParameter("@instance_id",               SqlDbType.Int,      instance_id),
                                                          SqlServerHelper.NewParameter("@metric_id",                 SqlDbType.Int,      metric),
                                                          SqlServerHelper.NewParameter("@object_id",                 SqlDbType.Int,      object_id),
                                                          SqlServerHelper.NewParameter("@value",                     SqlDbType.BigInt,   (long)value),
                                                          SqlServerHelper.NewParameter("@timestamp",                 SqlDbType.BigInt,   (long)timestamp),

                                                          param_raw_performance_data_id
                                                      });

            // Requires the procedure to assign an int to @raw_performance_data_id; a DBNull left
            // there would throw on this cast.
            return (int)param_raw_performance_data_id.Value;
        }
        #endregion

        #endregion

        #region GroomRepository SPs

        #region SP 'p_GroomRepository'

        /// <summary>
        /// Runs the grooming procedure on a connection opened only for this call; there are no
        /// inputs and no result.
        /// </summary>
        public static void p_GroomRepository()
        {
            using (ISqlConnection connection = OpenConnection())
            {
                p_GroomRepository(connection);
            }
        }

        /// <summary>
        /// Uses the overload of ExecuteNonQueryStoredProc that takes no parameter array.
        /// </summary>
        public static void p_GroomRepository(ISqlConnection connection)
        {
            SqlServerHelper.ExecuteNonQueryStoredProc(connection,
                                                      "p_GroomRepository");
        }
        #endregion

        #endregion

        #region LisenceKey SPs

        #region SP 'p_DeleteLicenseKey'

        /// <summary>
        /// Deletes the license key row with the given license_id.
        /// </summary>
        public static void p_DeleteLicenseKey(int license_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                p_DeleteLicenseKey(connection,
                                   license_id);
            }
        }

        /// <summary>
        /// Same delete on a caller-owned connection.
        /// </summary>
        public static void p_DeleteLicenseKey(ISqlConnection connection,
                                              int license_id)
        {
            SqlServerHelper.ExecuteNonQueryStoredProc(connection,
                                                      "p_DeleteLicenseKey",
                                                      new[]
                                                      {
                                                          SqlServerHelper.NewParameter("@license_id", SqlDbType.Int, license_id),
                                                      });
        }
        #endregion

        #region SP 'p_GetLicenseKey'

        /// <summary>
        /// Returns the license key built from the procedure's first row, or null when it yields
        /// none.
        /// </summary>
        public static LicenseKey p_GetLicenseKey()
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetLicenseKey(connection);
            }
        }

        /// <summary>
        /// Reads at most one row; any further rows from the procedure are ignored.
        /// </summary>
        public static LicenseKey p_GetLicenseKey(ISqlConnection connection)
        {
            using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetLicenseKey"))
            {
                // Read() runs first and advances to the first row; when it returns true, HasRows
                // is also true, so the test passes exactly when at least one row exists.
                if (reader.Read() && reader.HasRows)
                    return new LicenseKey(reader);
            }

            // Reached when the result set is empty, after the reader has been disposed; callers
            // must handle null.
            return null;
        }
        #endregion

        #region SP 'p_InsertLicenseKey'

        /// <summary>
        /// Stores a new license key and returns the id the procedure reports.
        /// </summary>
        public static int p_InsertLicenseKey(string license_key)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_InsertLicenseKey(connection,
                                          license_key);
            }
        }

        /// <summary>
        /// Trims the key, maps null or empty to "", and returns the Int output id.
        /// </summary>
        public static int p_InsertLicenseKey(ISqlConnection connection,
                                             string license_key)
        {
            // Seeded with -1; whatever the procedure writes here becomes the return value, and the
            // cast on return requires it to be an int.
            var param_license_id            = SqlServerHelper.NewParameter("@license_id",             SqlDbType.Int,      -1, ParameterDirection.Output);

            // @license_key is declared as NVarChar with size 50. " KEY " is sent as "KEY", and
            // null is sent as an empty string rather than a database NULL.
            SqlServerHelper.ExecuteNonQueryStoredProc(connection,
                                                      "p_InsertLicenseKey",
                                                      new[]
                                                      {
                                                          SqlServerHelper.NewParameter("@license_key",               SqlDbType.NVarChar, 50, string.IsNullOrEmpty(license_key)  ? "" : license_key.Trim()),
                                                          param_license_id
                                                      });

            return (int)param_license_id.Value;
        }
        #endregion

        #endregion

        #region Discovered Domains SPs

        #region SP 'p_GetDomains'

        /// <summary>
        /// Returns every discovered domain as a new list on a short-lived connection.
        /// </summary>
        public static List<DiscoverDomain> p_GetDomains()
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetDomains(connection);
            }
        }

        /// <summary>
        /// Unlike the collection-based readers, this builds a plain List by reading rows here.
        /// </summary>
        public static List<DiscoverDomain> p_GetDomains(ISqlConnection connection)
        {
            using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetDomains"))
            {
                // Created before the loop, so a procedure with no rows returns an empty list,
                // never null.
                var results = new List<DiscoverDomain>();

                // One DiscoverDomain per row, in the order the reader returns them.
                while (reader.Read())
                    results.Add(new DiscoverDomain(reader));

                // Returning inside the using still disposes the reader first; the list holds no
                // reference back to it.
                return results;
            }
        }
        #endregion

        #region SP 'p_InsertUpdateDiscoverDomain'

        /// <summary>
        /// Opens a connection for this single call and returns the int that the connection overload
        /// produces for the given domain.
        /// </summary>
        public static int p_InsertUpdateDiscoverDomain(DiscoverDomain domain)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_InsertUpdateDiscoverDomain(connection,
                                                    domain);
            }
        }
        #endregion
        

        #endregion

    }
}

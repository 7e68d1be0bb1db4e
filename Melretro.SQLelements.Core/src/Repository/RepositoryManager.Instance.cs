/*
 * Wraps stored procedures for server records, the server hosting an instance, instance counts and
 * server configuration rows. It follows the same two-overload pattern as the database methods: one
 * overload opens and disposes a connection through OpenConnection, and the other runs on a
 * caller-supplied ISqlConnection. Single-row reads return null when the procedure yields nothing.
 * List reads hand the open SqlDataReader to a collection constructor, and the insert-or-update
 * methods read the row id back from an output parameter.
 */
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core.Repository.Data;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Melretro.SQLelements.Core.Repository
{
    // new repo methods to manage instance tables
    internal static partial class RepositoryManager
    {
        /// <summary>
        /// Internal convenience overload that opens its own connection and disposes it after the id
        /// has come back.
        /// </summary>
        internal static int p_InsertUpdateServer(string name, string dns_host_name, string domain)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_InsertUpdateServer(connection, name, dns_host_name, domain);
            }
        }

        internal static int p_InsertUpdateServer(ISqlConnection connection, string name, string dns_host_name, string domain)
        {
            var server_id = SqlServerHelper.NewParameter("@server_id", SqlDbType.Int, -1, ParameterDirection.Output);
            connection.ExecuteNonQueryStoredProc(
                "p_InsertUpdateServer",
                SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar, 256, name),
                SqlServerHelper.NewParameter("@dns_host_name", SqlDbType.NVarChar, 256, dns_host_name),
                SqlServerHelper.NewParameter("@domain", SqlDbType.NVarChar, 256, domain),
                server_id
                );
            // This unboxing cast requires an int in the output parameter; a DBNull value makes it
            // throw.
            return (int)server_id.Value;
        }

        public static Server p_GetActiveInstanceHostServer(int instance_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetActiveInstanceHostServer(connection, instance_id);
            }
        }


        /// <summary>
        /// Finds the server by instance id rather than server id; only the first row is used, and
        /// null means the procedure returned none.
        /// </summary>
        public static Server p_GetActiveInstanceHostServer(ISqlConnection connection, int instance_id)
        {
            using (SqlDataReader r = connection.ExecuteStoredProcedureQueryR(
                    "p_GetActiveInstanceHostServer",
                    SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id)
                    ))
            {
                if (r.Read() && r.HasRows)
                    return new Server(r);
            }
            return null;
        }

        public static Server p_GetServer(int server_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetServer(connection, server_id);
            }
        }

        /// <summary>
        /// Builds a Server from the first row of p_GetServer while the reader is open; returns null
        /// when no row comes back.
        /// </summary>
        public static Server p_GetServer(ISqlConnection connection, int server_id)
        {
            using (SqlDataReader r = connection.ExecuteStoredProcedureQueryR(
                    "p_GetServer",
                    SqlServerHelper.NewParameter("@server_id", SqlDbType.Int, server_id)
                    ))
            {
                if (r.Read() && r.HasRows)
                    return new Server(r);
            }
            return null;
        }

        public static Server p_GetServerByHostID(int instance_host_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetServerByHostID(connection, instance_host_id);
            }
        }

        public static Server p_GetServerByHostID(ISqlConnection connection, int instance_host_id)
        {
            using (SqlDataReader r = connection.ExecuteStoredProcedureQueryR(
                    "p_GetServerByHostID",
                    SqlServerHelper.NewParameter("@instance_host_id", SqlDbType.Int, instance_host_id)
                    ))
            {
                if (r.Read() && r.HasRows)
                    return new Server(r);
            }
            return null;
        }

        public static InstanceWithHostNamesCollection p_GetInstancesByServerID(int server_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetInstancesByServerID(connection, server_id);
            }
        }

        /// <summary>
        /// The using statement has no braces, so the collection is constructed, and must finish
        /// reading, before the reader is disposed on return.
        /// </summary>
        public static InstanceWithHostNamesCollection p_GetInstancesByServerID(ISqlConnection connection, int server_id)
        {
            using (SqlDataReader r = connection.ExecuteStoredProcedureQueryR(
                    "p_GetInstancesByServerID",
                    SqlServerHelper.NewParameter("@server_id", SqlDbType.Int, server_id)
                    ))
                return new InstanceWithHostNamesCollection(r);
        }

        public static InstanceCounts p_GetInstanceCounts()
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetInstanceCounts(connection);
            }
        }

        /// <summary>
        /// Runs a procedure with no parameters and reads one row into InstanceCounts; returns null
        /// if there is no row.
        /// </summary>
        public static InstanceCounts p_GetInstanceCounts(ISqlConnection connection)
        {
            using (SqlDataReader r = connection.ExecuteStoredProcedureQueryR("p_GetInstanceCounts")
                    )
            {
                if (r.Read() && r.HasRows)
                    return new InstanceCounts(r);
            }
            return null;
        }

        public static ServerCollection p_GetServers()
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetServers(connection);
            }
        }

        /// <summary>
        /// Hands every row of p_GetServers to ServerCollection within the lifetime of the reader.
        /// </summary>
        public static ServerCollection p_GetServers(ISqlConnection connection)
        {
            using (SqlDataReader r = connection.ExecuteStoredProcedureQueryR(
                    "p_GetServers")
                    )
                return new ServerCollection(r);
        }

        public static void p_DeleteServer(int server_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                p_DeleteServer(connection, server_id);
            }
        }

        public static void p_DeleteServer(ISqlConnection connection, int server_id)
        {
            connection.ExecuteNonQueryStoredProc(
                    "p_DeleteServer",
                    SqlServerHelper.NewParameter("@server_id", SqlDbType.Int, server_id)
                    );
        }

        public static int p_InsertUpdateServerConfiguration(ServerConfiguration s)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_InsertUpdateServerConfiguration(connection, s);
            }
        }

        /// <summary>
        /// The parameters come from s.GetSqlParameters, which is given the output parameter so it
        /// can be placed among them. ToArray turns the resulting sequence into the array form
        /// ExecuteNonQueryStoredProc is called with.
        /// </summary>
        public static int p_InsertUpdateServerConfiguration(ISqlConnection connection, ServerConfiguration s)
        {
            var server_configuration_id = SqlServerHelper.NewParameter("@server_configuration_id", SqlDbType.Int, -1, ParameterDirection.Output);
            connection.ExecuteNonQueryStoredProc("p_InsertUpdateServerConfiguration", s.GetSqlParameters(server_configuration_id).ToArray());
            // Read after the call, once the procedure has filled the output parameter; the same
            // unboxing rule as the other insert-or-update methods applies.
            return (int)server_configuration_id.Value;
        }

        public static ServerConfiguration p_GetServerConfiguration(int server_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetServerConfiguration(connection, server_id);
            }
        }

        public static ServerConfiguration p_GetServerConfiguration(ISqlConnection connection, int server_id)
        {
            using (SqlDataReader r = connection.ExecuteStoredProcedureQueryR(
                    "p_GetServerConfiguration",
                    SqlServerHelper.NewParameter("@server_id", SqlDbType.Int, server_id)
                    ))
            {
                if (r.Read() && r.HasRows)
                    return new ServerConfiguration(r);
            }
            return null;
        }

        /// <summary>
        /// Looks the configuration up by instance_id instead of server_id, opening and disposing
        /// its own connection around the overload that takes a connection.
        /// </summary>
        public static ServerConfiguration p_GetServerConfigurationByInstanceId(int instance_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetServerConfigurationByInstanceId(connection, instance_id);
            }
        }
    }
}

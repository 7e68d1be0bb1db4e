/*
 * Wraps repository stored procedures for mount points and discover domains, and declares static
 * state shared by the other parts of RepositoryManager. Each procedure has an overload that takes
 * an open ISqlConnection, builds SqlParameters through SqlServerHelper and runs the procedure.
 * Most procedures also have an overload that opens its own connection with OpenConnection,
 * delegates to the first overload, and disposes the connection on return. The fields hold
 * connection status, upgrade flags, lock objects, a logger, and cached connection info and version
 * text. Several fields are volatile so that a write on one thread is seen by reads on other
 * threads without a lock.
 */
namespace Melretro.SQLelements.Core.Repository
{
    using Melretro.SQLelements.Common;
    using Melretro.SQLelements.Common.Helpers;
    using Melretro.SQLelements.Common.Settings;
    using Melretro.SQLelements.Common.SqlServer;
    using Melretro.SQLelements.Core.Licensing;
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Diagnostics.CodeAnalysis;
    using System.Security;
    using System.Text;
    using TracerX;

    static partial class RepositoryManager
    {
        #region Fields

        /// <summary>
        /// Volatile makes each read see the latest write from any thread, but it does not make a
        /// read followed by a write atomic, so compound updates still need a lock.
        /// </summary>
        static volatile RepositoryConnectionStatus repositoryConnectionStatus = RepositoryConnectionStatus.Unknown;
        static volatile bool upgradingRepository = false;
        static volatile bool upgradeNeeded = false;
        static volatile bool upgradeComplete = false;

        #endregion Fields

        #region p_DeleteDiscoverDomains

        public static void
            p_DeleteDiscoverDomains(
                    ISqlConnection connection,
                    int[] domainIds
            )
        {
            // The ids are sent as one XML string, so {3, 7} becomes
            // <Ids><Id>3</Id><Id>7</Id></Ids>. An empty array yields <Ids></Ids>, and a null array
            // throws at the foreach before any database call.
            var builder = new StringBuilder("<Ids>");

            foreach (var id in domainIds)
                builder.AppendFormat("<Id>{0}</Id>", id);
            builder.Append("</Ids>");

            var param_ids = SqlServerHelper.NewParameter("@ids", SqlDbType.NVarChar, builder.ToString());

            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_DeleteDiscoverDomains", param_ids);


        }

        #endregion p_DeleteDiscoverDomains

        #region p_DeleteMountPoint

        public static void
            p_DeleteMountPoint(
                        int mount_point_id
            )

        {
            // The connection lives only for this call; pass an existing connection to the other
            // overload to run several procedures on one connection.
            using (ISqlConnection connection = OpenConnection())
            {
                p_DeleteMountPoint(connection, mount_point_id);
            }
        }

        public static void
            p_DeleteMountPoint(
                        ISqlConnection connection,
                        int mount_point_id
            )
        {
            var param_mount_point_id = SqlServerHelper.NewParameter("@mount_point_id", SqlDbType.Int, mount_point_id);
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_DeleteMountPoint", param_mount_point_id);
        }

        #endregion p_DeleteMountPoint

        #region p_RemoveMountPoint

        public static void
            p_RemoveMountPoint(
                        int mount_point_id
            )
        {
            using (ISqlConnection connection = OpenConnection())
            {
                p_RemoveMountPoint(connection, mount_point_id);
            }
        }

        public static void
            p_RemoveMountPoint(
                        ISqlConnection connection,
                        int mount_point_id
            )
        {
            var param_mount_point_id = SqlServerHelper.NewParameter("@mount_point_id", SqlDbType.Int, mount_point_id);
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_RemoveMountPoint", param_mount_point_id);
        }

        #endregion p_RemoveMountPoint

        #region p_InsertUpdateMountPoint

        public static int
            p_InsertUpdateMountPoint(
                        int volume_id,
                        string name
            )
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_InsertUpdateMountPoint(connection, volume_id, name);
            }
        }


        public static int
            p_InsertUpdateMountPoint(
                        ISqlConnection connection,
                        int volume_id,
                        string name
            )
        {
            // Output parameter read back after the call; its value is unboxed as int, so the
            // procedure must set it to a non-null integer.
            var param_mount_point_id = SqlServerHelper.NewParameter("@mount_point_id", SqlDbType.Int, -1, ParameterDirection.Output);

            var param_volume_id = SqlServerHelper.NewParameter("@volume_id", SqlDbType.Int, volume_id);
            // Null or empty names are sent as an empty string and other names are trimmed, so "
            // data " is sent as "data".
            var param_name = SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar, 256, string.IsNullOrEmpty(name) ? "" : name.Trim());

            var parameters = new SqlParameter[]
            {
                param_volume_id,
                param_name,
                param_mount_point_id
            };

            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_InsertUpdateMountPoint", parameters);
            return (int)param_mount_point_id.Value;
        }
        #endregion

        /// <summary>
        /// Built once with the class; the RepositoryVersion static constructor reads the version
        /// from embedded resources.
        /// </summary>
        static readonly RepositoryVersion _version = new RepositoryVersion();
        static SqlServerConnectionInfo _connectionInfo = null;
        #region Locker
        public static class Locks
        {
            /// <summary>
            /// A lock object for the cached list of instances.
            /// </summary>
            public static object instances = new object();   
        }
        static object _lock = new object();
        static object _lockInit = new object();
        static volatile bool _initialized = false;
        public static volatile bool ServiceStopping = false;
        static volatile bool RestrictedExceptionLogging = false;
        static TracerX.Logger _logX = Logger.GetLogger("RepositoryManager");
        #endregion Locker

        #region RefreshRepositoryVersion Caching

        static object _lockCachedRepositoryVersion = new object();

        // This is added to reduce the number of database calls to the repository.
        static SqlServerConnectionInfo _cachedConnectionInfo = null;
        static string _cachedRepositoryVersion = null;
        /// <summary>
        /// Starts at DateTime.MinValue, which is earlier than any real refresh time.
        /// </summary>
        static DateTime _cachedRefreshed = DateTime.MinValue;
        #endregion
    }
}

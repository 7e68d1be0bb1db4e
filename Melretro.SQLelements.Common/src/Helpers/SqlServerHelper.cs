using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using Melretro.SQLelements.Common.SqlServer;
using TracerX;
using CoreSqlServerConnectionInfo = Melretro.CoreServices.Repository.SqlServer.SqlServerConnectionInfo;
using CoreSqlServerHelper = Melretro.CoreServices.Repository.Helpers.SqlServerHelper;

namespace Melretro.SQLelements.Common.Helpers
{
    /// <summary>
    /// The SQL Server helpers SQLelements calls, on its own connection types; the work is done by
    /// the CoreServices repository's SqlServerHelper.
    /// </summary>
    public static class SqlServerHelper
    {
        private static readonly Logger logX = Logger.GetLogger("SqlServerHelper");

        /// <summary>
        /// The timeout, in seconds, of the commands the product runs on instances and on its
        /// repository.
        /// </summary>
        public static int DefaultCommandTimeout
        {
            get { return CoreSqlServerHelper.DefaultCommandTimout; }
            set { CoreSqlServerHelper.DefaultCommandTimout = value; }
        }

        public static ISqlConnection OpenConnection(SqlServerConnectionInfo info)
        {
            return OpenConnection(info, false);
        }

        /// <summary>
        /// Opens a connection; with retry a failed open is tried once more on a new connection.
        /// </summary>
        public static ISqlConnection OpenConnection(SqlServerConnectionInfo info, bool retry)
        {
            var connection = new SqlServerConnection(info) { RetryFailedConnections = retry };
            connection.Open();
            return connection;
        }

        public static SqlParameter NewParameter(string name, SqlDbType dbType, object value)
        {
            return CoreSqlServerHelper.NewParameter(name, dbType, value);
        }

        public static SqlParameter NewParameter<T>(string name, SqlDbType dbType, T value, ParameterDirection direction)
        {
            return CoreSqlServerHelper.NewParameter(name, dbType, value, direction);
        }

        public static SqlParameter NewParameter(string name, SqlDbType dbType, int size, object value)
        {
            return CoreSqlServerHelper.NewParameter(name, dbType, size, value);
        }

        public static SqlParameter NewParameter(string name, SqlDbType dbType, int size, object value, ParameterDirection direction)
        {
            return CoreSqlServerHelper.NewParameter(name, dbType, size, value, direction);
        }

        public static int ExecuteNonQueryStoredProc(this ISqlConnection connection, string procName, params SqlParameter[] parameters)
        {
            return CoreSqlServerHelper.ExecuteNonQueryStoredProc(Sql(connection), procName, parameters);
        }

        public static SqlDataReader ExecuteStoredProcedureQueryR(this ISqlConnection connection, string procName, params SqlParameter[] parameters)
        {
            return CoreSqlServerHelper.ExecuteStoredProcedureQueryR(Sql(connection), procName, parameters);
        }

        public static object ExecuteScalarStoredProc(this ISqlConnection connection, string procName, params SqlParameter[] parameters)
        {
            return CoreSqlServerHelper.ExecuteScalarStoredProc(Sql(connection), procName, parameters);
        }

        /// <summary>
        /// The procedure's first value as T; NULL or no row gives default(T).
        /// </summary>
        public static T ExecuteScalarStoredProc<T>(this ISqlConnection connection, string procName, params SqlParameter[] parameters)
        {
            object value = ExecuteScalarStoredProc(connection, procName, parameters);
            return value == null || value is DBNull ? default(T) : (T)Convert.ChangeType(value, typeof(T));
        }

        public static object ExecuteScalar(this ISqlConnection connection, string tsql)
        {
            return CoreSqlServerHelper.ExecuteScalar(Sql(connection), tsql);
        }

        public static string EscapeQuotes(string value)
        {
            return CoreSqlServerHelper.EscapeQuotes(value);
        }

        public static string GetHostName(string sqlServerName)
        {
            return CoreSqlServerHelper.GetHostName(sqlServerName);
        }

        public static string GetSqlServerName(ISqlConnection connection)
        {
            return CoreSqlServerHelper.GetSqlServerName(Sql(connection));
        }

        public static string NormalizeSqlServerInstanceName(string name)
        {
            return NormalizeSqlServerInstanceName(name, false);
        }

        public static string NormalizeSqlServerInstanceName(string name, bool resolveIPAddress)
        {
            return CoreSqlServerHelper.NormalizeSqlServerInstanceName(name, resolveIPAddress);
        }

        /// <summary>
        /// Each name normalized as NormalizeSqlServerInstanceName does, without blanks and without
        /// repeats (names compare case-insensitively).
        /// </summary>
        public static IEnumerable<string> NormalizeSqlServerInstanceNames(this IEnumerable<string> names, bool resolveIPAddress)
        {
            return (names ?? Enumerable.Empty<string>())
                .Where(name => !String.IsNullOrWhiteSpace(name))
                .Select(name => NormalizeSqlServerInstanceName(name.Trim(), resolveIPAddress))
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        public static bool IsAuthException(this SqlException exception)
        {
            return CoreSqlServerHelper.IsAuthException(exception);
        }

        /// <summary>
        /// True for a name that reaches SQL Server other than over TCP: named pipes ("np:",
        /// \\host\pipe\...), shared memory ("lpc:") or VIA ("via:"); such a host is not pinged.
        /// </summary>
        public static bool IsNonTcpProtocol(string name)
        {
            if (String.IsNullOrEmpty(name))
            {
                return false;
            }

            string text = name.Trim().ToLowerInvariant();
            return text.StartsWith("np:") || text.StartsWith("lpc:") || text.StartsWith("via:") || text.StartsWith(@"\\");
        }

        /// <summary>The NetBIOS name of the computer the instance runs on (the active node of a cluster).</summary>
        public static string GetMachineName(ISqlConnection connection)
        {
            return ExecuteScalar(connection, "SELECT CAST(SERVERPROPERTY('MachineName') AS nvarchar(128))") as string;
        }

        public static string GetComputerNamePhysicalNetBIOS(ISqlConnection connection)
        {
            return ExecuteScalar(connection, "SELECT CAST(SERVERPROPERTY('ComputerNamePhysicalNetBIOS') AS nvarchar(128))") as string;
        }

        /// <summary>The nodes of the failover cluster the instance runs on; empty when it is not clustered.</summary>
        public static List<string> GetClusterNodes(ISqlConnection connection)
        {
            var nodes = new List<string>();
            using (SqlDataReader reader = connection.CreateCommand("SELECT NodeName FROM sys.dm_os_cluster_nodes").ExecuteReader())
            {
                while (reader.Read())
                {
                    nodes.Add(reader.GetString(0));
                }
            }
            return nodes;
        }

        /// <summary>
        /// The logical processors the instance sees and the physical ones they belong to; false
        /// when they cannot be read.
        /// </summary>
        public static bool GetProcessorInfo(ISqlConnection connection, out int logicalProcessors, out int physicalProcessors)
        {
            logicalProcessors = physicalProcessors = 0;
            using (SqlDataReader reader = connection.CreateCommand("SELECT cpu_count, cpu_count / hyperthread_ratio FROM sys.dm_os_sys_info").ExecuteReader())
            {
                if (!reader.Read())
                {
                    return false;
                }
                logicalProcessors = reader.GetInt32(0);
                physicalProcessors = reader.GetInt32(1);
                return true;
            }
        }

        /// <summary>The process id of the instance's sqlservr process on its host.</summary>
        public static int GetProcessID(ISqlConnection connection)
        {
            return Convert.ToInt32(ExecuteScalar(connection, "SELECT CAST(SERVERPROPERTY('ProcessID') AS int)"));
        }

        /// <summary>True when the instance allows the OLE Automation procedures (sp_OACreate and the others).</summary>
        public static bool IsOleEnabled(this ISqlConnection connection)
        {
            return Convert.ToInt32(ExecuteScalar(connection, "SELECT CAST(value_in_use AS int) FROM sys.configurations WHERE name = 'Ole Automation Procedures'")) == 1;
        }

        public static bool IsSysAdmin(this ISqlConnection connection)
        {
            return Convert.ToInt32(ExecuteScalar(connection, "SELECT IS_SRVROLEMEMBER('sysadmin')")) == 1;
        }

        public static bool IsSqlServerClustered(ISqlConnection connection)
        {
            return Convert.ToInt32(ExecuteScalar(connection, "SELECT CAST(SERVERPROPERTY('IsClustered') AS int)")) == 1;
        }

        /// <summary>True when the instance compares case-sensitively; the connection is left on master.</summary>
        public static bool IsSqlServerCaseSensitive(ISqlConnection connection)
        {
            return CoreSqlServerHelper.IsSqlServerCaseSensitive(Sql(connection));
        }

        public static void LogInstanceVersion(ISqlConnection connection)
        {
            SqlServerVersion version;
            if (SqlServerVersion.TryRead(connection, out version))
            {
                logX.InfoFormat("{0} runs {1} {2} on {3}", connection.GetDataSource(), version, version.Edition, version.Platform);
            }
        }

        /// <summary>
        /// The SqlConnection under the product's connection, for the CoreServices helper that does the work.
        /// </summary>
        private static SqlConnection Sql(ISqlConnection connection)
        {
            using (SqlCommand command = connection.CreateCommand())
            {
                return command.Connection;
            }
        }

        /// <summary>
        /// Builds the connection string for the info. An impersonated connection logs on with
        /// integrated security, as the Windows account being impersonated.
        /// </summary>
        public static string BuildConnectionString(SqlServerConnectionInfo info)
        {
            ArgumentHelper.AssertNotNull(info, "connectionInfo");
            return CoreSqlServerHelper.BuildConnectionString(ToCoreServicesConnectionInfo(info));
        }

        /// <summary>
        /// The same connection as the CoreServices helpers take it.
        /// </summary>
        public static CoreSqlServerConnectionInfo ToCoreServicesConnectionInfo(SqlServerConnectionInfo info)
        {
            var securityModel = info.SecurityModel == SqlServerSecurityModel.IntegratedWindowsImpersonation ? SqlServerSecurityModel.Integrated : info.SecurityModel;
            return new CoreSqlServerConnectionInfo(info.InstanceName, info.DatabaseName, securityModel, info.SqlUsername, info.SqlPassword)
            {
                ApplicationName = info.ApplicationName,
                ConnectionTimeout = info.ConnectionTimeout,
                Pooled = info.Pooled,
                MaxPoolSize = info.MaxPoolSize,
                DisableNetworkResolution = info.DisableNetworkResolution
            };
        }

        /// <summary>
        /// True for this computer's own name, "(local)" or "."; a name with an instance part
        /// (machine\instance, .\instance) is not local.
        /// </summary>
        public static bool IsLocalInstance(string instanceName)
        {
            if (String.IsNullOrEmpty(instanceName) || instanceName.IndexOf('\\') >= 0)
            {
                return false;
            }

            string host = instanceName.Trim();
            return host == "." ||
                host.Equals("(local)", StringComparison.OrdinalIgnoreCase) ||
                host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
                host.Equals(Dns.GetHostName(), StringComparison.OrdinalIgnoreCase);
        }
    }
}

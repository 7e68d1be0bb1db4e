namespace Melretro.SQLelements.Core.Repository
{
    using System;
    using System.Data.SqlClient;
    using System.IO;
    using Melretro.SQLelements.Common;
    using Melretro.SQLelements.Common.Helpers;
    using Melretro.SQLelements.Common.SqlServer;
    using Melretro.SQLelements.Core.Repository.Data;
    using CoreRepositoryUpdater = Melretro.CoreServices.Repository.RepositoryUpdater;

    /// <summary>
    /// The repository's connection: created or upgraded by Initialize from the scripts this
    /// assembly embeds, and checked for its version on every open.
    /// </summary>
    static partial class RepositoryManager
    {
        private const string ScriptPrefix = "melretro.sqlelements.core.repository.";

        /// <summary>
        /// The last known connection status, for diagnostic purposes.
        /// </summary>
        public static RepositoryConnectionStatus RepositoryConnectionStatus
        {
            get { return repositoryConnectionStatus; }
        }

        /// <summary>
        /// Points the repository at CoreSettings.RepositoryHost and RepositoryDatabase, creates or
        /// upgrades it, connects to it and reads the stored availability check options; true once
        /// it is connected. A failure is logged, so the caller can try again later.
        /// </summary>
        public static bool Initialize()
        {
            lock (_lockInit)
            {
                if (_initialized)
                {
                    return true;
                }

                var info = new SqlServerConnectionInfo(CoreSettings.RepositoryHost, CoreSettings.RepositoryDatabase) { ApplicationName = CoreSettings.SqlApplicationName };
                lock (_lock)
                {
                    _connectionInfo = info;
                    repositoryConnectionStatus = RepositoryConnectionStatus.Unknown;
                }

                try
                {
                    UpgradeRepository(info);
                    using (OpenConnection())
                    {
                    }
                    ProductConfig.ReadAvailabilitySettings();
                    _initialized = true;
                }
                catch (Exception e)
                {
                    ExceptionLogger.Log(_logX, string.Format("RepositoryManager.Initialize({0}, {1}) Failed", info.InstanceName, info.DatabaseName), e);
                }
                return _initialized;
            }
        }

        private static void UpgradeRepository(SqlServerConnectionInfo info)
        {
            if (upgradingRepository) return;

            try
            {
                upgradingRepository = true;
                new CoreRepositoryUpdater(typeof(RepositoryManager).Assembly, ScriptPrefix).Run(
                    SqlServerHelper.ToCoreServicesConnectionInfo(info), new SqlServerDatabaseInfo(info.InstanceName, info.DatabaseName), _version.Version);
            }
            finally
            {
                // The next validation reads the version again.
                _cachedRepositoryVersion = "";
                upgradingRepository = false;
                upgradeComplete = true;
            }
        }

        /// <summary>
        /// Writes the script that creates or upgrades a repository database named
        /// CoreSettings.RepositoryDatabase to this version.
        /// </summary>
        public static void ExportUpgradeScript(string fileName)
        {
            using (var writer = new StreamWriter(fileName))
            {
                new CoreRepositoryUpdater(typeof(RepositoryManager).Assembly, ScriptPrefix).Export(
                    new SqlServerDatabaseInfo(CoreSettings.RepositoryHost, CoreSettings.RepositoryDatabase), _version.Version, writer);
            }
        }

        /// <summary>
        /// A connection to the repository, for a using block.
        /// </summary>
        /// <exception cref="RepositoryConnectionException">The repository is not configured, is
        /// being upgraded or has another version.</exception>
        /// <exception cref="SqlException">The repository cannot be reached.</exception>
        public static ISqlConnection OpenConnection()
        {
            lock (_lock)
            {
                ISqlConnection connection = null;
                try
                {
                    if (upgradingRepository)
                        throw new RepositoryConnectionException(RepositoryConnectionStatus.MaintenanceRunning, "The repository upgrade is currently in progress.");
                    if (_connectionInfo == null)
                        throw new RepositoryConnectionException(RepositoryConnectionStatus.NotConfigured, "The repository connection information is not set.");

                    connection = SqlServerHelper.OpenConnection(_connectionInfo);
                    string version = GetCachedRepositoryVersion(connection);
                    if (string.IsNullOrEmpty(version) || new Version(version) != _version.Version)
                        throw new RepositoryConnectionException(RepositoryConnectionStatus.IncompatibleVersion,
                            string.Format("Repository database is not compatible with this service.  Version found: {0}, version needed: {1}", version, _version.Version));

                    repositoryConnectionStatus = RepositoryConnectionStatus.Connected;
                    return connection;
                }
                catch (Exception e)
                {
                    if (connection != null)
                    {
                        connection.Dispose();
                    }
                    repositoryConnectionStatus = GetConnectionStatus(e);
                    throw;
                }
            }
        }

        /// <summary>
        /// The repository's version, read again when the cached one is older than a minute.
        /// </summary>
        private static string GetCachedRepositoryVersion(ISqlConnection connection)
        {
            lock (_lockCachedRepositoryVersion)
            {
                if (_connectionInfo.Equals(_cachedConnectionInfo) && !string.IsNullOrEmpty(_cachedRepositoryVersion) && _cachedRefreshed > DateTime.Now.AddMinutes(-1))
                {
                    return _cachedRepositoryVersion;
                }

                string value = SqlServerHelper.ExecuteScalar(connection, "select dbo.f_GetRepositoryVersion()") as string;
                if (!string.IsNullOrEmpty(value))
                {
                    _cachedRepositoryVersion = value;
                    _cachedConnectionInfo = _connectionInfo;
                    _cachedRefreshed = DateTime.Now;
                }
                return value;
            }
        }

        private static RepositoryConnectionStatus GetConnectionStatus(Exception e)
        {
            var repositoryException = e as RepositoryConnectionException;
            if (repositoryException != null)
            {
                return repositoryException.ErrorStatus;
            }

            var sqlException = e as SqlException;
            if (sqlException != null && sqlException.IsAuthException())
            {
                return RepositoryConnectionStatus.AuthFailure;
            }
            if (sqlException != null && sqlException.Number == -2)
            {
                return RepositoryConnectionStatus.ConnectionTimeout;
            }
            if (!RestrictedExceptionLogging)
            {
                ExceptionLogger.Log(_logX, "RepositoryManager.OpenConnection failed", e);
            }
            return RepositoryConnectionStatus.Unknown;
        }

        /// <summary>
        /// When the repository database was created (the start of the product's trial).
        /// </summary>
        public static DateTime f_GetRepositoryCreationDate()
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return (DateTime)SqlServerHelper.ExecuteScalar(connection, "select dbo.f_GetRepositoryCreationDate()");
            }
        }
    }
}

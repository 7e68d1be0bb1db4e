using System;
using System.Data.SqlClient;
using System.Reflection;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using Melretro.CoreServices.Common;
using Melretro.CoreServices.Repository.Helpers;
using Melretro.CoreServices.Repository.SqlServer;
using TracerX;

namespace Melretro.CoreServices.Repository
{
	/// <summary>
	/// Central point for database connections and versioning information.
	/// </summary>
	internal static class RepositoryManager
	{
		private static readonly Logger LogX = Logger.GetLogger("RepositoryManager");
		
		// The repository version that this assembly needs.
		private static readonly RepositoryVersion _version = new RepositoryVersion();

		// The connection info, or null if not initialized.
		private static SqlServerConnectionInfo _connectionInfo = null;
		// The lock to control access to the static connection objects.
		private static object _lock = new object();

		// The lock to control access to method Initialize
		private static object _lockInit = new object();
		// Indicates whether the RepositoryManager has been initialized.
		private static volatile bool _initialized = false;

		// The last known connection status.
		private static volatile RepositoryConnectionStatus repositoryConnectionStatus = RepositoryConnectionStatus.Unknown;

		// Stores the repository version and avoids flooding the repository with connection requests
		private static object _lockCachedRepositoryVersion = new object();
		/// <summary>
		/// Together with the two fields below, this is guarded by _lockCachedRepositoryVersion.
		/// </summary>
		private static SqlServerConnectionInfo _cachedConnectionInfo = null;
		private static string _cachedRepositoryVersion = null;
		private static DateTime _cachedRefreshed = DateTime.MinValue;

        // Tracks whether or not the repositoryupgrader has been run
        private static volatile bool upgradingRepository = false;
        private static volatile bool upgradeNeeded = false;
        private static volatile bool upgradeComplete = false;

		/// <summary>
		/// A persistent connection failure with the repository may trigger this event.
		/// "Persistent" means that it is not credentials-related.
		/// Clients should consider restarting their services or applications in order
		/// to retry connection, or conversely toggle offline mode because of repository
		/// outage.
		/// </summary>
		public static event EventHandler<EventArgs> RepositoryStatusChanged;
		
		/// <summary>
		/// Any change in the config settings may trigger this event.
		/// Clients should refresh and possibly reconnect.
		/// </summary>
		public static event EventHandler<EventArgs> RepositoryConnectionChanged;

		/// <summary>
		/// Gets the version of this assembly, which is the repository version required.
		/// </summary>
		public static RepositoryVersion Version
		{
			get { return _version; }
		}

		/// <summary>
		/// Gets the last known connection status, for diagnostic purposes.
		/// </summary>
		public static RepositoryConnectionStatus RepositoryConnectionStatus
		{
			// The field is volatile so this getter can read it without taking _lock.
			get { return repositoryConnectionStatus; }
		}

		/// <summary>
		/// Indicates whether the RepositoryManager has been initialized.
		/// </summary>
		public static bool Initialized
		{
			get { return _initialized; }
		}

		/// <summary>
		/// Allows bypassing the ICMP "ping" step before contacting the repository.
		/// Default is False.
		/// </summary>
		public static bool DisableIcmpPing { get; set; }

		/// <summary>
		/// Gets or sets the current connection for use by components in this assembly.
		/// </summary>
		public static SqlServerConnectionInfo ConnectionInfo
		{
			get 
			{
				SqlServerConnectionInfo info;
				lock (_lock)
				{
					info = _connectionInfo;
				}
				return info;
			}
			set
			{
				// Read before the lock so that a reset to Unknown below can be detected and
				// reported.
				RepositoryConnectionStatus oldConnectionStatus = repositoryConnectionStatus;
				bool changed = false;
				lock (_lock)
				{
					// This compares references, so assigning an equal but distinct instance still
					// counts as a change.
					if (!ReferenceEquals(_connectionInfo, value))
					{
						repositoryConnectionStatus = RepositoryConnectionStatus.Unknown;
						changed = true;
					}
					_connectionInfo = value;
				}
				// Handlers run on background threads, not on the caller's thread.
				if (changed) ThreadHelper.StartBackground("RepositoryConnectionChanged", OnRepositoryConnectionChanged);
				if (oldConnectionStatus != repositoryConnectionStatus) ThreadHelper.StartBackground("RepositoryStatusChanged", OnRepositoryStatusChanged);
			}
		}

		/// <summary>
		/// To be used only by installers and dbtool!
		/// Initializes the connection info and tests connectivity (retrying as needed).
		/// </summary>
		/// <param name="repositoryHost">Host name of SQL Server instance</param>
		/// <param name="repositoryDatabase">Name of database</param>
		/// <param name="token">A cancellation token to use for stopping retries.</param>
		/// <param name="retry">Sets whether or not the initialization should retry if the repository is not reachable or properly configured</param>
		public static void Initialize(string repositoryHost, string repositoryDatabase, CancellationToken token, bool retry = true)
		{
			SqlServerDatabaseInfo db = new SqlServerDatabaseInfo(repositoryHost, repositoryDatabase);
			// Only the first 10 characters are checked. For example, "(localdb)\name" trims to
			// "(localdb)\", which contains "localdb". A host with "localdb" further in does not
			// match.
			string sHost = repositoryHost.Trim();
			int len = Math.Min(10, sHost.Length);
			sHost = sHost.Substring(0, len).ToLower();
			if (sHost.Contains("localdb"))
			{
				DisableIcmpPing = true;
				string directory = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "DB");
				string fileName = repositoryDatabase + ".mdf";
				string attachFileName = Path.Combine(directory, fileName);

				if (!Directory.Exists(directory))
				{
					Directory.CreateDirectory(directory);
				}

				// Delete database if it exists
				if (File.Exists(attachFileName))
				{
					LocalDb.DetachDatabase(repositoryDatabase);
					File.Delete(attachFileName);
					File.Delete(Path.Combine(directory, String.Format("{0}_log.ldf", repositoryDatabase)));
				}
				
				// Create the database
				if (!File.Exists(attachFileName))
				{
					LocalDb.CreateDatabase(repositoryDatabase, attachFileName);
				}
				
				db.AttachFileName = attachFileName;
			}
			Initialize(new SqlServerConnectionInfo(db), token, retry);
		}

		/// <summary>
		/// To be used only by installers and dbtool!
		/// Initializes the connection info and tests connectivity (retrying as needed).
		/// </summary>
		/// <param name="info">The connection info</param>
		/// <param name="token">A cancellation token to use for stopping retries.</param>
		/// <param name="retry">Sets whether or not the initialization should retry if the repository is not reachable or properly configured</param>
		/// <exception cref="ArgumentNullException">info is null</exception>
		internal static void Initialize(SqlServerConnectionInfo info, CancellationToken token, bool retry)
		{
            ArgumentHelper.AssertNotNull(info, "SqlServerConnectionInfo");
			
			lock (_lockInit)
			{
				if (_initialized)
                {
					return;
				}
				
				// Going through the property setter resets the status to Unknown and raises the
				// change events when the stored reference differs.
				ConnectionInfo = info.Clone() as SqlServerConnectionInfo;

                try
                {
                    SqlServerConnectionInfo masterInfo = info.Clone() as SqlServerConnectionInfo;
                    masterInfo.DatabaseName = "master";
                    // This is a first upgrade attempt before any connection is tried. Its failures
                    // are only logged, and the loop below retries.
                    RepositoryManager.UpgradeRepository(info);
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(LogX, string.Format("DatabaseExists({0}) Exception!", info.DatabaseName), ex);
                }

                // The loop exits only when the status is Connected or cancellation throws
                // OperationCanceledException. With retry false it returns without setting
                // _initialized, so a later call tries again.
                do
                {
                    // Determine whether or the task still need to continue
                    token.ThrowIfCancellationRequested();

                    try
                    {
                        // Try to connect to the repository database
                        using (OpenConnection())
                        {
                        }
                    }
                    catch (Exception e)
                    {
                        // Determine whether or the task still need to continue
                        token.ThrowIfCancellationRequested();
                        ExceptionLogger.Log(LogX, string.Format("RepositoryManager.Intialize({0}, {1}) Failed", info.InstanceName, info.DatabaseName), e);

                        //auto upgrade the repository
                        if (RepositoryConnectionStatus.IncompatibleVersion == repositoryConnectionStatus)
                        {
                            try
                            {
                                RepositoryManager.UpgradeRepository(info);
                                // In a do-while, continue jumps to the loop condition. The status
                                // is still IncompatibleVersion, so the loop reconnects at once
                                // without the one-minute wait.
                                continue;
                            }
                            catch (Exception) 
                            {
                                if (!retry)
                                    return;

                                //wait for 1 minute and try again
                                token.WaitHandle.WaitOne(TimeSpan.FromMinutes(1));
                                continue;
                            }
                        }
                        
                        // If could not connect
                        if (!retry)
                            return;

                        // Wait 1 minute
                        token.WaitHandle.WaitOne(TimeSpan.FromMinutes(1));
                        continue;
                    }
                    
                } while (RepositoryConnectionStatus.Connected != repositoryConnectionStatus);

                // This is set only after a successful connection, inside _lockInit. Callers
                // waiting on the lock then return at the check above.
                _initialized = true;
            }

            return;
		}

        private static void UpgradeRepository(SqlServerConnectionInfo info)
        {
            // Returns without running when an upgrade is already in progress.
            if (RepositoryManager.upgradingRepository) return;

            try
            {
                RepositoryManager.upgradingRepository = true;
                RepositoryUpdater updater = new RepositoryUpdater();
                updater.Run(info, new SqlServerDatabaseInfo(info.InstanceName, info.DatabaseName), RepositoryManager._version.Version);
            }
            finally
            {
                // An empty string fails the IsNullOrEmpty test in GetCachedRepositoryVersion, so
                // the next validation re-queries the version after an upgrade. This block also
                // runs when the updater throws, so upgradeComplete becomes true even after a
                // failed upgrade.
                RepositoryManager._cachedRepositoryVersion = "";
                RepositoryManager.upgradingRepository = false;
                RepositoryManager.upgradeComplete = true;
            }
        }

		/// <summary>
		/// Attempts to obtain database state from sqlserver.  Returns Unknown state if sqlserver is not accessible.
		/// </summary>
		/// <param name="connectionTimeout">Connection time out for connecting to server</param>
		/// <returns>Repository Database state</returns>
		public static DatabaseState GetRepositoryDatabaseState(int connectionTimeout)
		{
			SqlServerConnectionInfo info = _connectionInfo;
			// Returns null rather than a state when no connection info has been set.
			if (info == null)
			{
				return null;
			}
			SqlServerConnectionInfo conn = (SqlServerConnectionInfo)info.Clone();
			// The state is queried through master, with the repository database name passed
			// separately.
			conn.DatabaseName = "master";
			conn.ConnectionTimeout = connectionTimeout;
			return SqlServerHelper.GetDatabaseState(conn, info.DatabaseName, 15);
		}

		/// <summary>
		/// Provides a connection to use within a using block.
		/// </summary>
		/// <returns>SqlConnection open or create a new instance</returns>
		/// <exception cref="RepositoryConnectionException">Repository database is not configured or is incompatible.</exception>
		/// <exception cref="SqlException">Cannot connect to database.</exception>
        public static SqlConnection OpenConnection()
		{
            return RepositoryManager.OpenConnection(null);
		}
		
		/// <summary>
		/// Provides a connection to use within a using block, with optional timeout.
		/// </summary>
        /// <param name="connectionTimeout">How long to keep trying to get a repo connection.</param>
		/// <returns>SqlConnection open or create a new instance</returns>
		/// <exception cref="RepositoryConnectionException">Repository database is not configured or is incompatible.</exception>
		/// <exception cref="SqlException">Cannot connect to database.</exception>
		public static SqlConnection OpenConnection(TimeSpan? connectionTimeout)
		{
			// Contacting, validating and recording the status all happen under the same lock as
			// the ConnectionInfo setter.
			lock (_lock)
			{
				var orig = repositoryConnectionStatus;
				SqlConnection conn = null;
				try
				{
                    //if the upgrade is currently in progress
                    if (RepositoryManager.upgradingRepository)
                        throw new RepositoryConnectionException(RepositoryConnectionStatus.MaintenanceRunning, "The repository upgrade is currently in progress.");

                    if (!RepositoryManager._initialized && RepositoryManager.upgradeNeeded && !RepositoryManager.upgradeComplete)
                        throw new RepositoryConnectionException(RepositoryConnectionStatus.MaintenanceRunning, "The repository initialization is currently in progress.");

                    SqlServerConnectionInfo info;
					Contact(connectionTimeout, out conn, out info);
					Validate(conn, info);
					return conn;
				}
				catch (Exception e)
				{
					// The caller never receives the connection on failure, so it is closed here.
					if (conn != null)
					{
						conn.Close();
					}
					// The status is recorded before rethrowing. The throw keeps the original
					// exception and stack.
					DiagnoseException(e);
					throw;
				}
				finally
				{
					// The event is raised on a background thread so handlers do not run while
					// _lock is held.
					if (orig != repositoryConnectionStatus) ThreadHelper.StartBackground("RepositoryStatusChanged", OnRepositoryStatusChanged);
				}
			}
		}

		/// <summary>
		/// Open a connection to the database, or throw an exception.
		/// </summary>
		private static void Contact(TimeSpan? connectionTimeout, out SqlConnection connection, out SqlServerConnectionInfo connectionInfo)
		{
			connection = null;
			connectionInfo = _connectionInfo;
			if (connectionInfo == null)
			{
				throw new RepositoryConnectionException(RepositoryConnectionStatus.NotConfigured, "User preferences repository connection information is not set.");
			}
			if (!connectionInfo.IsValid)
			{
				throw new RepositoryConnectionException(RepositoryConnectionStatus.NotConfigured, "User preferences repository connection information is not valid.");
			}

            try
            {
                SqlServerConnectionInfo info = _connectionInfo;

                // The timeout only applies when it is positive, and it is applied to a clone so
                // the shared info stays unchanged. Seconds are truncated, for example 90.7 s
                // becomes 90.
                if (connectionTimeout != null && connectionTimeout.Value.TotalSeconds > 0)
                {
                    info = (SqlServerConnectionInfo)info.Clone();
                    info.ConnectionTimeout = (int)connectionTimeout.Value.TotalSeconds;
                }

                connection = SqlServerHelper.OpenConnection(info);
            }
            catch
            {
                // Ping is used only to classify a failure that has already happened. If the ping
                // succeeds, the original SQL exception is rethrown.
                if (!DisableIcmpPing)
                {
                    using (Ping ping = new Ping())
                    {
                        string repositoryHost = SqlServerHelper.GetHostName(SqlServerHelper.NormalizeSqlServerInstanceName(connectionInfo.InstanceName, false));
                        PingReply reply = ping.Send(repositoryHost);
                        if (reply.Status != IPStatus.Success)
                        {
                            // Any other non-success ping status is reported as HostUnreachable.
                            if (reply.Status == IPStatus.DestinationNetworkUnreachable)
                            {
                                throw new RepositoryConnectionException(RepositoryConnectionStatus.NetworkUnreachable, "Repository database network is unreachable.");
                            }
                            throw new RepositoryConnectionException(RepositoryConnectionStatus.HostUnreachable, "Repository database host is unreachable.");
                        }
                    }
                }
                //return the original ex because this means that something is wrong with the db itself
                throw;
            }
		}

		/// <summary>
		/// Validates the repository connection and its SQL version.
		/// </summary>
		/// <param name="connection">The open connection.</param>
		/// <param name="connectionInfo">The connection info</param>
		private static void Validate(SqlConnection connection, SqlServerConnectionInfo connectionInfo)
		{
			string versionString = null;
			Exception exception = null;
			try
			{
				versionString = GetCachedRepositoryVersion(connection, connectionInfo);
				if (string.IsNullOrEmpty(versionString))
				{
					throw new RepositoryConnectionException(RepositoryConnectionStatus.IncompatibleVersion, "Repository database did not return the expected result when querying version information.");
				}
			}
			catch (Exception e)
			{
				exception = e;
			}

			if (null == exception)
			{
				// A malformed version string throws FormatException here, outside the try.
				// OpenConnection then records the status as Unknown.
				var repositoryVersion = new Version(versionString);
				if (repositoryVersion != _version.Version)
				{
					// Versions older than BETA1 get IncompatibleBetaVersion. Initialize only
					// auto-upgrades on IncompatibleVersion, so these are never upgraded. A
					// repository newer than this assembly also ends as IncompatibleVersion below.
					if (repositoryVersion < RepositoryUpdater.BETA1_VERSION)
					{
						throw new RepositoryConnectionException(
							RepositoryConnectionStatus.IncompatibleBetaVersion,
							String.Format(
								"The BETA repository database is not compatible with this service.  Version found: {0}, version needed: {1}",
								repositoryVersion, _version.Version));
					}
                    else if (repositoryVersion < RepositoryManager._version.Version)
                    {
                        //notify of needed upgrade
                        RepositoryManager.upgradeComplete = true;
                        RepositoryManager.upgradeNeeded = true;
                    }
                    if (repositoryVersion != _version.Version)
					{
						throw new RepositoryConnectionException(
							RepositoryConnectionStatus.IncompatibleVersion,
							String.Format(
								"Repository database is not compatible with this service.  Version found: {0}, version needed: {1}",
								repositoryVersion, _version.Version));
					}
				}
			}

			// Connection seems to be working
			if (repositoryConnectionStatus != RepositoryConnectionStatus.Connected)
			{
				if (null != exception)
				{
					throw exception;
				}
				repositoryConnectionStatus = RepositoryConnectionStatus.Connected;
			}
		}

		/// <summary>
		/// Gets the cached repository version and if it is stale, refreshed it
		/// </summary>
		/// <param name="connection">SqlConnection, if not null, to use to make the call</param>
		/// <param name="connectionInfo">The connection info</param>
		private static string GetCachedRepositoryVersion(SqlConnection connection, SqlServerConnectionInfo connectionInfo)
		{
			lock(_lockCachedRepositoryVersion)
			{
				// Use existing if it is available and newer than a minute old
				if (connectionInfo.Equals(_cachedConnectionInfo) && !string.IsNullOrEmpty(_cachedRepositoryVersion))
				{
					if (_cachedRefreshed > DateTime.Now.AddMinutes(-1))
					{
						return _cachedRepositoryVersion;
					}
				}
				
				string value = f_GetRepositoryVersion(connection);
				
				// Store stale version of external service is down
				if (!string.IsNullOrEmpty(value))
				{
					_cachedRepositoryVersion = value;
					_cachedConnectionInfo = connectionInfo.Clone() as SqlServerConnectionInfo;
					_cachedRefreshed = DateTime.Now;
				}
				
				return value;
			}
		}

		/// <summary>
		/// Set the repositoryConnectionStatus based on an exception during connection.
		/// </summary>
		/// <param name="e">The exception</param>
		private static void DiagnoseException(Exception e)
		{
			if (e is SqlException)
			{
				SqlException sqlException = e as SqlException;
				if (SqlServerHelper.IsAuthException(sqlException))
				{
					repositoryConnectionStatus = RepositoryConnectionStatus.AuthFailure;
				}
				else if (sqlException.Number == -2)
				{
					repositoryConnectionStatus = RepositoryConnectionStatus.ConnectionTimeout;
				}
				else
				{
					repositoryConnectionStatus = RepositoryConnectionStatus.Unknown;
				}
				ExceptionLogger.Log(LogX, "DiagnoseException SqlException", e);
			}
			else if (e is RepositoryConnectionException)
			{
				// No logging here, since these exceptions carry their own status.
				repositoryConnectionStatus = ((RepositoryConnectionException)e).ErrorStatus;
			}
			else
			{
				repositoryConnectionStatus = RepositoryConnectionStatus.Unknown;
				ExceptionLogger.Log(LogX, "DiagnoseException Unknown", e);
			}
		}

		/// <summary>
		/// Try to open a connection to the repository database, or fail silently.
		/// </summary>
		/// <param name="connection">Set to the open connection, or null</param>
		/// <returns>True if the return value is not null</returns>
		public static bool TryOpenConnection(out SqlConnection connection)
		{
			try
			{
				// Even on failure, OpenConnection has already updated the last known status.
				connection = RepositoryManager.OpenConnection();
				return true;
			}
			catch (Exception)
			{
				connection = null;
				return false;
			}
		}

		/// <summary>
		/// Raise the StatusChanged event.
		/// </summary>
		private static void OnRepositoryStatusChanged()
		{
			EventHandler<EventArgs> handler = RepositoryStatusChanged;
			if (handler != null)
			{
				// A static class has no instance, so EventArgs.Empty is also passed as the sender.
				handler(EventArgs.Empty, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Raise the ConnectionChanged event.
		/// </summary>
		private static void OnRepositoryConnectionChanged()
		{
			EventHandler<EventArgs> handler = RepositoryConnectionChanged;
			if (handler != null)
			{
				handler(EventArgs.Empty, EventArgs.Empty);
			}
		}

        /// <summary>
        /// Gets the version of the repository database.
        /// </summary>
        public static string f_GetRepositoryVersion()
        {
            // OpenConnection already validates the version, so this queries it a second time on
            // the same connection.
            using (SqlConnection conn = OpenConnection())
            {
                return (string)f_GetRepositoryVersion(conn);
            }
        }

        /// <summary>
        /// Gets the version of the repository database.
        /// </summary>
        public static string f_GetRepositoryVersion(SqlConnection connection)
        {
            // Returns null when the scalar is not a string, for example DBNull.
            return SqlServerHelper.ExecuteScalar(connection, "select dbo.f_GetRepositoryVersion();", new SqlParameter[0]) as string;
        }
	}
}

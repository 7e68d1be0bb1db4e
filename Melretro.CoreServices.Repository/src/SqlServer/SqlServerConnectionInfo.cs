using System;
using System.Xml.Serialization;

using Melretro.CoreServices.Repository.Helpers;

namespace Melretro.CoreServices.Repository.SqlServer
{
    /// <summary>
    /// Encapsulates all of the necessary information for a connection to an Melretro Core Services SQL Server database.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Ready to go instances of this class can be gotten from the SqlServerConnectionManager class. This class is a
    /// container for one time instances that allow to a more sophisticated level of control over how connections are created.
    /// </para>
    /// <para>
    /// The SqlServerConnectionManager provides default connection strings. The user can still have control over
    /// individual connections even when they are from the manager by either passing in a helper method such as
    /// SqlServerHelper.OpenConnection or by assigning them explicitly to each command.
    /// </para>
    /// <para>
    /// If working with SQL Server databases, <see cref="Helpers.SqlServerHelper" /> has many static methods that work directly with connections.
    /// It can be easier to use the helper since it will open, use and close the connection within a single method call
    /// but you do so at a risk of losing fine grained control when debugging runtime errors. If using the helper, keep in mind
    /// that each method adds a small amount of latency for socket connection (unless pooling is enabled through the manager), query
    /// submission, query execution and query completion. Even if you use the helper to get a connection
    /// , you must be diligent to dispose it when you are done. 
    /// </para>
    /// <para>
    /// If working directly with the SQL Server databases outside of a helper, sockets are opened, sql is submitted, executing 
    /// and then the operations are complete. This allows for tight control over when and where code is executed and 
    /// tools like the SQL Profiler can provide the CS team with an action based view of the code in response to our product usage.
    /// <br/>WARNING! : It is easy to write sql that denies access in one database to another preventing Melretro Core Services from
    /// functioning properly, always be beware for invalid state!
    /// </para>
    /// </remarks>
    /// <seealso cref="Helpers.SqlServerHelper" />
    [Serializable]
    public sealed class SqlServerConnectionInfo : ICloneable
    {
        private static string defaultApplicationName   = "Melretro Core Services";
        /// <summary>
        /// Used for every instance created after this point; changing it does not affect instances
        /// that already exist.
        /// </summary>
        private static int    defaultConnectionTimeout = 180;    // in seconds
        private static int    defaultMaxPoolSize       = 30;

        private string applicationName;
        private string instanceName;
        private string databaseName;
        private string attachFileName;

        private string sqlUsername;
        private string sqlPassword;
        private SqlServerSecurityModel securityModel;
        
        private int connectionTimeout;
        private bool pooled;
        private int maxPoolSize;

        private bool disableNetworkResolution;
        
        /// <summary>
        /// Initializes a new instance of the Melretro.CoreServices.Repository.SqlServerConnectionInfo class.
        /// </summary>
        /// <param name="database">The SqlServerDatabaseInfo instance that has information of the database and 
        /// instance this connection is for.</param>
        /// <exception cref="ArgumentNullException">is thrown if the database is null. Does not verify SQL Server
        /// instance name or database name.</exception>
        /// <seealso cref="SqlServerDatabaseInfo" />
        public SqlServerConnectionInfo(SqlServerDatabaseInfo database)
        {
            ArgumentHelper.AssertNotNull(database, "database");

            // set the defaults
            applicationName = DefaultApplicationName;
            instanceName    = database.InstanceName;
            databaseName    = database.DatabaseName;
            // The database-info constructor turns a null attach file into an empty string, while
            // the six-argument constructor stores whatever it is given.
            attachFileName  = database.AttachFileName ?? string.Empty;
            sqlUsername     = string.Empty;
            sqlPassword     = string.Empty;
            securityModel   = SqlServerSecurityModel.Integrated;
            connectionTimeout = DefaultConnectionTimeout;
            pooled            = false;
            maxPoolSize       = DefaultMaxPoolSize;
        }
        /// <summary>
        /// Initializes a new instance of the Melretro.CoreServices.Repository.SqlServerConnectionInfo class.
        /// </summary>
        /// <param name="database">The SqlServerDatabaseInfo instance that has information of the database and 
        /// instance this connection is for.</param>
        /// <param name="auth">The SqlServerAuthToken instance for sql server authentication and security model information.</param>
        /// <exception cref="ArgumentNullException">is thrown if the token is null. Does not verify SQL Server
        /// instance name or database name.</exception>
        /// <seealso cref="SqlServerDatabaseInfo" />
        public SqlServerConnectionInfo(SqlServerDatabaseInfo database, SqlServerAuthToken auth) : this(database)
        {
            ArgumentHelper.AssertNotNull(auth, "auth");

            // set the defaults
            sqlUsername = auth.Username;
            sqlPassword = auth.Password;
            securityModel = auth.SecurityModel;
        }

        /// <summary>
        /// Builds the database info from the instance name alone; what database name that gives
        /// depends on SqlServerDatabaseInfo.
        /// </summary>
        public SqlServerConnectionInfo(string instanceName, SqlServerAuthToken auth) : this(new SqlServerDatabaseInfo(instanceName), auth)
        {
        }

        public SqlServerConnectionInfo(string instanceName, string databaseName) :
            this(instanceName, databaseName, SqlServerSecurityModel.Integrated, String.Empty, String.Empty)
        {
        }

        public SqlServerConnectionInfo(string instanceName, string databaseName, string sqlUsername, string sqlPassword) :
            this(instanceName, databaseName, SqlServerSecurityModel.User, sqlUsername, sqlPassword)
        {
        }

        public SqlServerConnectionInfo(string instanceName, string databaseName, SqlServerSecurityModel securityModel, string sqlUsername, string sqlPassword) :
            this(instanceName, string.Empty, databaseName, securityModel, sqlUsername, sqlPassword)
        {
        }

        /// <summary>
        /// Unlike the setters, this constructor does not check attachFileName for null.
        /// </summary>
        public SqlServerConnectionInfo(string instanceName, string attachFileName, string databaseName, SqlServerSecurityModel securityModel, string sqlUsername, string sqlPassword)
        {
            ArgumentHelper.AssertNotNull(instanceName, "instanceName");
            ArgumentHelper.AssertNotNull(databaseName, "databaseName");
            ArgumentHelper.AssertNotNull(sqlUsername, "sqlUsername");
            ArgumentHelper.AssertNotNull(sqlPassword, "sqlPassword");

            // set the defaults
            applicationName = DefaultApplicationName;
            this.instanceName = instanceName;
            this.attachFileName = attachFileName;
            this.databaseName = databaseName;
            this.securityModel = securityModel;
            this.sqlUsername = sqlUsername;
            this.sqlPassword = sqlPassword;
            connectionTimeout = DefaultConnectionTimeout;
            pooled = false;
            maxPoolSize = DefaultMaxPoolSize;
        }

        #region ICloneable Members

        /// <summary>
        /// Creates a clone of the connection information.
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // A shallow copy; every field is a string, value or enum, so changing the copy does
            // not affect the original.
            return MemberwiseClone();
        }

        #endregion

        #region Static Properties

        /// <summary>
        /// Gets or sets the default application name for connections.
        /// </summary>
        /// <exception cref="T:System.ArgumentNullException">The parameter value is null.</exception>
        /// <exception cref="T:System.ArgumentException">The parameter value is Empty.</exception>
        public static string DefaultApplicationName
        {
            get { return defaultApplicationName; }
            set
            {
                ArgumentHelper.AssertNotNullOrEmpty(value, "DefaultApplicationName");
                defaultApplicationName = value;
            }
        }

        /// <summary>
        /// Gets or sets the default connection timeout in seconds.
        /// </summary>
        /// <exception cref="T:System.ArgumentOutOfRangeException">The default connection timeout value is less than one. Value must be greater than zero.</exception>
        public static int DefaultConnectionTimeout
        {
            get { return defaultConnectionTimeout; }
            set
            {
                if(value < 1)
                {
                    throw new ArgumentOutOfRangeException("DefaultConnectionTimeout must be at least 1.");
                }

                defaultConnectionTimeout = value;
            }
        }

        /// <summary>
        /// Gets or sets the default maximum pooled connections.
        /// </summary>
        /// <exception cref="T:System.ArgumentOutOfRangeException">The maximum pooled connection count is less than zero.</exception>
        public static int DefaultMaxPoolSize
        {
            get { return defaultMaxPoolSize; }
            set
            {
                if(value < 0)
                {
                    throw new ArgumentOutOfRangeException("DefaultMaxPoolSize must be at least 0.");
                }

                defaultMaxPoolSize = value;
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the application name.
        /// <para>
        /// Displayed as the Program_Name column in SQL Servers [d|s]master..sysprocesses table.
        /// </para>
        /// <para>
        /// Best practice to define this in the distributed config for each application.
        /// </para>
        /// </summary>
        /// <exception cref="T:System.ArgumentNullException">The parameter value is null.</exception>
        /// <exception cref="T:System.ArgumentException">The parameter value is Empty.</exception>
        public string ApplicationName
        {
            get { return applicationName; }
            set
            {
                ArgumentHelper.AssertNotNullOrEmpty(value, "ApplicationName");
                applicationName = value;
            }
        }

        /// <summary>
        /// Gets or sets the SQL account username.
        /// </summary>
        public string SqlUsername
        {
            get { return sqlUsername; }
            set 
            {
                ArgumentHelper.AssertNotNull(value, "SqlUsername");
                sqlUsername = value;
            }
        }

        /// <summary>
        /// Gets or sets the SQL account password.
        /// </summary>
        public string SqlPassword
        {
            get { return sqlPassword; }
            set 
            {
                ArgumentHelper.AssertNotNull(value, "SqlPassword");
                sqlPassword = value;
            }
        }

        /// <summary>
        /// Gets or sets the security model.
        /// </summary>
        public SqlServerSecurityModel SecurityModel
        {
            get { return securityModel; }
            set { securityModel = value; }
        }

        /// <summary>
        /// Gets or sets the SQL Server instance name.
        /// </summary>
        /// <exception cref="T:System.ArgumentNullException">The parameter value is null.</exception>
        public string InstanceName
        {
            get { return instanceName; }
            set
            {
                ArgumentHelper.AssertNotNull(value, "InstanceName");
                instanceName = value;
            }
        }

        public string AttachFileName
        {
            get { return attachFileName; }
            set
            {
                ArgumentHelper.AssertNotNull(value, "AttachFileName");
                attachFileName = value;
            }
        }

        /// <summary>
        /// Gets or sets the database name.
        /// </summary>
        /// <exception cref="T:System.ArgumentNullException">The parameter value is null.</exception>
        public string DatabaseName
        {
            get { return databaseName; }
            set
            {
                ArgumentHelper.AssertNotNull(value, "DatabaseName");
                databaseName = value;
            }
        }

        /// <summary>
        /// Gets or sets the connection request timeout in seconds.
        /// </summary>
        /// <exception cref="T:System.ArgumentOutOfRangeException">The connection timeout value is less than one. Value must be greater than zero.</exception>
        public int ConnectionTimeout 
        {
            get { return connectionTimeout; }
            set
            {
                if(value < 1)
                {
                    throw new ArgumentOutOfRangeException("ConnectionTimeout must be at least 1.");
                }

                connectionTimeout = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether connections are pooled.
        /// </summary>
        /// <value>true if connections pooled; otherwise, false. The default is false.</value>
        public bool Pooled
        {
            get { return pooled; }
            set { pooled = value; }
        }

        /// <summary>
        /// Gets or sets the maximum pooled connections used.
        /// </summary>
        /// <exception cref="T:System.ArgumentOutOfRangeException">The maximum pooled connection count is less than zero.</exception>
        /// <remarks>
        /// Setting a negative value will save the default max pool size.
        /// </remarks>
        public int MaxPoolSize
        {
            get 
            {
                // Zero reads back as the current default, so a stored 0 follows any later change
                // to DefaultMaxPoolSize.
                if (maxPoolSize <= 0)
                    return DefaultMaxPoolSize;

                return maxPoolSize;
            }
            set 
            {
                // A negative value stores the default as it is at that moment; zero is stored and
                // then read back as the default.
                maxPoolSize = value > -1 ? value : DefaultMaxPoolSize;
            }
        }

        /// <summary>
        /// Gets or sets flag indicating whether the ADC.NET dataprovider
        /// verifies the network transport before opening a connection.
        /// </summary>
        public bool DisableNetworkResolution
        {
            get { return disableNetworkResolution; }
            set { disableNetworkResolution = value; }
        }

        /// <summary>
        /// Gets whether the settings are enough to connect to the database.
        /// </summary>
        /// <remarks>An invalid SqlServerConnectionInfo class can still be used to get SqlServerInstance information.</remarks>
        public bool IsValid
        {
            get
            {
                if(String.IsNullOrEmpty(instanceName))
                {
                    return false;
                }
        
                if(String.IsNullOrEmpty(databaseName))
                {
                    return false;
                }

                // Integrated security needs no credentials; User security needs both a username
                // and a password.
                if(securityModel == SqlServerSecurityModel.User)
                {
                    if(String.IsNullOrEmpty(sqlUsername) || String.IsNullOrEmpty(sqlPassword))
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        #endregion

        /// <summary>
        /// Gets an authentication token from the connection information
        /// </summary>
        /// <returns>SqlServerAuthToken</returns>
        public SqlServerAuthToken GetAuthToken()
        {
            return new SqlServerAuthToken(sqlUsername, sqlPassword, securityModel);
        }

        /// <summary>
        /// Update the instance with new authentication information
        /// </summary>
        /// <param name="auth"></param>
        public void ApplyAuthToken(SqlServerAuthToken auth)
        {
            ArgumentHelper.AssertNotNull(auth, "auth");

            sqlUsername = auth.Username;
            sqlPassword = auth.Password;
            securityModel = auth.SecurityModel;
        }

        /// <summary>
        /// Gets an database information 
        /// </summary>
        /// <returns>SqlServerDatabaseInfo</returns>
        public SqlServerDatabaseInfo GetDatabaseToken()
        {
            // Returns null instead of throwing when the instance or database name is missing; the
            // attach file name is not carried over.
            if (string.IsNullOrEmpty(instanceName) || string.IsNullOrEmpty(databaseName))
                return null;

            return new SqlServerDatabaseInfo(instanceName, databaseName);
        }

        /// <summary>
        /// Update the instance with new database information
        /// </summary>
        /// <param name="database"></param>
        public void ApplyDatabaseToken(SqlServerDatabaseInfo database)
        {
            ArgumentHelper.AssertNotNull(database, "database");

            // Only the instance and database names are taken; the attach file name is left
            // unchanged.
            instanceName = database.InstanceName;
            databaseName = database.DatabaseName;
        }

        public override bool Equals(object obj)
        {
            var connInfo = obj as SqlServerConnectionInfo;

            if (connInfo == null)
                return false;

            // The attach file name is not compared, so two instances that differ only in it are
            // equal.
            if (applicationName != connInfo.applicationName ||
                instanceName != connInfo.instanceName ||
                databaseName != connInfo.databaseName ||
                sqlUsername != connInfo.sqlUsername ||
                sqlPassword != connInfo.sqlPassword ||
                securityModel != connInfo.securityModel ||
                connectionTimeout != connInfo.connectionTimeout ||
                pooled != connInfo.pooled ||
                maxPoolSize != connInfo.maxPoolSize ||
                disableNetworkResolution != connInfo.disableNetworkResolution)
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // The hash is based on the same fields that Equals compares, so equal instances
            // share a hash code.
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + (applicationName != null ? applicationName.GetHashCode() : 0);
                hash = hash * 31 + (instanceName != null ? instanceName.GetHashCode() : 0);
                hash = hash * 31 + (databaseName != null ? databaseName.GetHashCode() : 0);
                hash = hash * 31 + (sqlUsername != null ? sqlUsername.GetHashCode() : 0);
                hash = hash * 31 + (sqlPassword != null ? sqlPassword.GetHashCode() : 0);
                hash = hash * 31 + securityModel.GetHashCode();
                hash = hash * 31 + connectionTimeout;
                hash = hash * 31 + (pooled ? 1 : 0);
                hash = hash * 31 + maxPoolSize;
                hash = hash * 31 + (disableNetworkResolution ? 1 : 0);
                return hash;
            }
        }
    }
}

using System;
using System.Resources;
using Melretro.SQLelements.Common.Helpers;

namespace Melretro.SQLelements.Common.SqlServer
{
    /// <summary>
    /// Defines all the parameters required to authenticate and connect to a user database on a Sql instance.
    /// </summary>
    [Serializable]
    public sealed class SqlServerConnectionInfo : ICloneable
    {
        /// <summary>
        /// These defaults are process-wide statics. Changing one affects only objects constructed
        /// afterwards, because the constructors copy the value in.
        /// </summary>
        private static string defaultApplicationName = "SQLelements";
        static private int defaultConnectionTimeout = 15;
        static private int defaultMaxPoolSize = 100; 
        private string applicationName;
        private string instanceName;
        private string databaseName;
        private string sqlUsername;
        private string sqlPassword;
        private SqlServerSecurityModel securityModel;
        private int connectionTimeout;
        private bool pooled = true;
        private int maxPoolSize;
        private bool disableNetworkResolution;
        

        

        /// <summary>
        /// Creates an object with the specified instance and database and 
        /// with integrated security set to true (username and password must be specified separately).
        /// </summary>
        public SqlServerConnectionInfo(SqlServerDatabaseInfo database)
        {
            // Credentials start empty and the model starts as Integrated. The two-argument
            // constructor below then overwrites them from the token.
            ArgumentHelper.AssertNotNull(database, "database");

            this.applicationName = DefaultApplicationName;
            this.instanceName = database.InstanceName;
            this.databaseName = database.DatabaseName;
            this.sqlUsername = String.Empty;
            this.sqlPassword = String.Empty;
            this.securityModel = SqlServerSecurityModel.Integrated;
            this.connectionTimeout = DefaultConnectionTimeout;
            this.pooled = true;
            this.maxPoolSize = DefaultMaxPoolSize;
        }

        public SqlServerConnectionInfo(SqlServerDatabaseInfo database, SqlServerAuthToken auth) : this(database)
        {
            ArgumentHelper.AssertNotNull(auth, "auth");

            this.sqlUsername = auth.Username;
            // These replace the empty credentials and Integrated model set by the chained
            // constructor.
            this.sqlPassword = auth.Password;
            this.securityModel = auth.SecurityModel;
        }

        /// <summary>
        /// Creates an object with the specified instance and the credentials and security model of the specified auth token.
        /// </summary>
        public SqlServerConnectionInfo(string instanceName, SqlServerAuthToken auth) : this (new SqlServerDatabaseInfo(instanceName), auth)
        {}

        /// <summary>
        /// Creates an object with the specified instance and database and 
        /// with integrated security set to true (username and password must be specified separately).
        /// </summary>
        public SqlServerConnectionInfo(string instanceName, string databaseName) : this(instanceName, databaseName, SqlServerSecurityModel.Integrated, String.Empty, String.Empty)
        {}

        /// <summary>
        /// Creates an object with the specified instance and database.
        /// SecurityModel is set to <see cref="SqlServerSecurityModel.User"/>
        /// </summary>
        public SqlServerConnectionInfo(string instanceName, string databaseName, string sqlUsername, string sqlPassword) : this(instanceName, databaseName, SqlServerSecurityModel.User, sqlUsername, sqlPassword)
        {}

        /// <summary>
        /// Creates an object with the specified instance and database and security model.
        /// </summary>
        public SqlServerConnectionInfo(string instanceName, string databaseName, SqlServerSecurityModel securityModel, string sqlUsername, string sqlPassword)
        {
            ArgumentHelper.AssertNotNull(instanceName, "instanceName");
            ArgumentHelper.AssertNotNull(databaseName, "databaseName");
            ArgumentHelper.AssertNotNull(sqlUsername, "sqlUsername");
            ArgumentHelper.AssertNotNull(sqlPassword, "sqlPassword");

            this.applicationName = DefaultApplicationName;
            this.instanceName = instanceName;
            this.databaseName = databaseName;
            this.securityModel = securityModel;
            this.sqlUsername = sqlUsername;
            this.sqlPassword = sqlPassword;
            this.connectionTimeout = DefaultConnectionTimeout;
            this.pooled = true;
            this.maxPoolSize = DefaultMaxPoolSize;
        }

        public object Clone()
        {
            // A shallow copy is enough here because every field is a string, bool, int or enum.
            // Changing a property on the clone does not affect the original.
            return this.MemberwiseClone();
        }

        public static string DefaultApplicationName
        {
            get
            {
                return defaultApplicationName;
            }

            set
            {
                ArgumentHelper.AssertNotNullOrEmpty(value, "DefaultApplicationName");

                defaultApplicationName = value;
            }
        }

        public static int DefaultConnectionTimeout
        {
            get
            {
                return defaultConnectionTimeout;
            }

            set
            {
                // A timeout of zero or less is rejected, so every new object gets at least 1.
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("DefaultConnectionTimeout must be at least 1.");
                }

                defaultConnectionTimeout = value;
            }
        }

        public static int DefaultMaxPoolSize
        {
            get
            {
                return defaultMaxPoolSize;
            }

            set
            {
                // Zero is accepted for the default pool size.
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("DefaultMaxPoolSize must be at least 0.");
                }

                defaultMaxPoolSize = value;
            }
        }

        /// <summary>
        /// The name of the application being connected.
        /// </summary>
        public string ApplicationName
        {
            get
            {
                return applicationName;
            }

            set
            {
                ArgumentHelper.AssertNotNullOrEmpty(value, "ApplicationName");

                applicationName = value;
            }
        }
        
        /// <summary>
        /// Only applies if SecurityModel is set to <see cref="SqlServerSecurityModel.User"/>.
        /// </summary>
        public string SqlUsername
        {
            get
            {
                return sqlUsername;
            }
            set
            {
                ArgumentHelper.AssertNotNull(value, "SqlUsername");

                sqlUsername = value;
            }
        }

        /// <summary>
        /// Only applies if SecurityModel is set to <see cref="SqlServerSecurityModel.User"/>.
        /// </summary>
        public string SqlPassword
        {
            get
            {
                return sqlPassword;
            }
            set
            {
                ArgumentHelper.AssertNotNull(value, "SqlPassword");

                sqlPassword = value;
            }
        }

        public SqlServerSecurityModel SecurityModel
        {
            get
            {
                return securityModel;
            }
            set
            {
                securityModel = value;
            }
        }

        /// <summary>
        /// Should be set to either a computer name, a named instance or (local).
        /// </summary>
        public string InstanceName
        {
            get
            {
                return instanceName;
            }
            set
            {
                ArgumentHelper.AssertNotNull(value, "InstanceName");

                instanceName = value;
            }
        }

        public string DatabaseName
        {
            get
            {
                return databaseName;
            }
            set
            {
                ArgumentHelper.AssertNotNull(value, "DatabaseName");

                databaseName = value;
            }
        }

        /// <summary>
        /// Set this to a value greater than zero to override the default.
        /// </summary>
        public int ConnectionTimeout
        {
            get
            {
                return connectionTimeout;
            }
            set
            {
                // Only the setter enforces the minimum. The constructors copy
                // DefaultConnectionTimeout, which is itself kept at 1 or more.
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("ConnectionTimeout must be at least 1.");
                }

                connectionTimeout = value;
            }
        }

        public bool Pooled
        {
            get
            {
                return pooled;
            }
            set
            {
                pooled = value;
            }
        }

        /// <summary>
        /// Upper limit on the connection pool maintained by .NET/ADO.  Note: Setting this value too high can result in the operating system running out of a finite connection resource which will result in performance degradation and halt the SQL elements application.
        /// </summary>
        public int MaxPoolSize
        {
            get
            {
                // A stored 0 reads back as the current default. For example, with the default at
                // 100, setting 0 stores 0 and the getter returns 100.
                if (maxPoolSize <= 0) return SqlServerConnectionInfo.DefaultMaxPoolSize;
                return maxPoolSize;
            }
            set
            {
                // Negative values are replaced by the default at the time of the set. For example,
                // setting -5 stores 100 when the default is 100.
                maxPoolSize = value > -1 ? value : DefaultMaxPoolSize; // Zero is a valid value. 
            }
        }
        
        public bool DisableNetworkResolution
        {
            get
            {
                return disableNetworkResolution;
            }
            set
            {
                disableNetworkResolution = value;
            }
        }

        /// <summary>
        /// Checks to see if all properties are set and ready for a connection.
        /// </summary>
        public bool IsValid
        {
            get
            {
                // An empty instance or database name makes the settings invalid regardless of the
                // security model.
                if (string.IsNullOrEmpty(instanceName))
                {
                    return false;
                }

                if (string.IsNullOrEmpty(databaseName))
                {
                    return false;
                }

                // A username and password are required only for the User model; the Integrated and
                // impersonation models pass with empty credentials.
                if (securityModel == SqlServerSecurityModel.User)
                {
                    if (string.IsNullOrEmpty(sqlUsername) || string.IsNullOrEmpty(sqlPassword))
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        public SqlServerAuthToken GetAuthToken()
        {
            // Snapshot of the credentials and model. Changing this object later does not change
            // the returned token.
            return new SqlServerAuthToken(this.sqlUsername, this.sqlPassword, this.securityModel);
        }

        /// <summary>
        /// Applys the state of an existing <see cref="SqlServerAuthToken"/>
        /// </summary>
        public void ApplyAuthToken(SqlServerAuthToken auth)
        {
            ArgumentHelper.AssertNotNull(auth, "auth");

            this.sqlUsername = auth.Username;
            this.sqlPassword = auth.Password;
            this.securityModel = auth.SecurityModel;
        }

        public SqlServerDatabaseInfo GetDatabaseToken()
        {
            // Returns null instead of throwing when either name is empty, because the
            // SqlServerDatabaseInfo constructor rejects an empty instance name.
            if (string.IsNullOrEmpty(instanceName) || string.IsNullOrEmpty(databaseName))
            {
                return null;
            }

            return new SqlServerDatabaseInfo(this.instanceName, this.databaseName);
        }

        /// <summary>
        /// Applies the state from an existing <see cref="SqlServerDatabaseInfo"/>.
        /// </summary>
        public void ApplyDatabaseToken(SqlServerDatabaseInfo database)
        {
            ArgumentHelper.AssertNotNull(database, "database");

            this.instanceName = database.InstanceName;
            this.databaseName = database.DatabaseName;
        }

        /// <summary>
        /// Contract:  If Object.Equals(a,b) == true, then Object.Equal(b,a) == true
        /// </summary>
        /// <param name="obj">the object to be compared to this</param>
        /// <returns>true if the referenced object is equal to this object; otherwise false</returns>
        public override bool Equals(object obj)
        {
            SqlServerConnectionInfo otherObj = obj as SqlServerConnectionInfo;
            if (otherObj == null)
            {
                return false;
            }

            // The raw maxPoolSize field is compared, so a stored 0 and a stored default value are
            // unequal even though MaxPoolSize returns the same number for both. String comparison
            // is ordinal and case-sensitive.
            if (this.applicationName != otherObj.applicationName ||
                this.instanceName != otherObj.instanceName ||
                this.databaseName != otherObj.databaseName ||
                this.sqlUsername != otherObj.sqlUsername ||
                this.sqlPassword != otherObj.sqlPassword ||
                this.securityModel != otherObj.securityModel ||
                this.connectionTimeout != otherObj.connectionTimeout ||
                this.pooled != otherObj.pooled ||
                this.maxPoolSize != otherObj.maxPoolSize ||
                this.disableNetworkResolution != otherObj.disableNetworkResolution)
            {
                return false;
            }
	
            return true;	
        }

        /// <summary>
        /// Serves as a hash function for a particular type. GetHashCode is suitable for use in hashing algorithms and data structures like a hash table.
        /// </summary>
        /// <returns>a hash code</returns>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = (instanceName == null ? 0 : instanceName.GetHashCode());
                hash = hash * 31 + (databaseName == null ? 0 : databaseName.GetHashCode());
                hash = hash * 31 + (sqlUsername == null ? 0 : sqlUsername.GetHashCode());
                hash = hash * 31 + (int)securityModel;
                return hash;
            }
        }
    }   
}

/*
 * Holds one monitored SQL Server instance row: registration details, the latest availability and
 * performance readings, and the SQL and WMI credentials. The reader constructor fills every column
 * and then calls LoadSecurityAttributes, which turns the packed attributes column into auth
 * tokens, replacing the integrated SQL and empty WMI defaults. SecurityAttributes packs the tokens
 * back into that format, and GetSqlParameters sends it, with the other editable fields, as the
 * parameter list for writes. GetConnectionInfo and OpenConnection build a connection from Name and
 * the current SqlAuthToken.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.Security;
using Melretro.SQLelements.Common.SqlServer;

namespace Melretro.SQLelements.Core.Repository.Data
{
    [Serializable]
    class Instance : ICloneable
    {
        public string Name { get; set; }
        public int ID { get; set; }
        public bool UseOleForWmi { get; set; }

        public bool Clustered { get; set; }
        public bool CaseSensitive { get; set; }
        public bool IsIntegratedSecurityOnly { get; set; }
        public string SqlVersion { get; set; }
        public string SqlEdition { get; set; }
        public int Port { get; set; }
        public AuthToken WmiAuthToken { get; set; }
        public SqlServerAuthToken SqlAuthToken { get; set; }

        public DateTime LastUpdate { get; set; }
        public DateTime RegisteredDate { get; set; }
        public DateTime FirstDiscovered { get; set; }
        public DateTime LastDiscovered { get; set; }

        /// <summary>
        /// Depends entirely on the IsValid extension applied to RegisteredDate, so whatever value
        /// the reader produced for that column decides registration.
        /// </summary>
        public bool IsRegistered
        {
            get { return RegisteredDate.IsValid(); }
        }

        public int ActiveHostID { get; set; }
        public bool Enabled { get; set; }
        public bool Deleted { get; set; }
        public string Owner { get; set; }
        public string Location { get; set; }
        public string Comments { get; set; }

        public long ResponseTime { get; set; }
        public int Availability { get; set; }
        public int AvailabilityCode { get; set; }
        public DateTime AvailabilityDate { get; set; }

        public int PercentProcessorTime { get; set; }
        public int PercentMemory { get; set; }

        public short UserConnections { get; set; }
        public long LoginsPerSec { get; set; }
        public long LogoutsPerSec { get; set; }
        public long Transactions { get; set; }
        public DateTime PerformanceDate { get; set; }

        /// <summary>
        /// Only the value 1 means available. Any other Availability value reads as unavailable,
        /// including the default 0 of a new instance.
        /// </summary>
        public bool IsAvailable
        {
            get { return Availability == 1; }
        }

        /// <summary>
        /// New instances start enabled, while the reader constructor takes Enabled from the row
        /// instead.
        /// </summary>
        public Instance()
        {
            Enabled = true;
        }

        public Instance(SqlDataReader r)
        {
            Name = r.ReadColumn<string>("name");
            ID = r.ReadColumn<int>("instance_id");
            // These defaults are set before the attributes column is read. LoadSecurityAttributes
            // replaces them only when it finds complete credentials, so they survive an empty or
            // unreadable attributes value.
            SqlAuthToken = SqlServerAuthToken.DefaultIntegrated;
            WmiAuthToken = AuthToken.Empty;
            UseOleForWmi = r.ReadColumn<bool>("use_ole_for_wmi");
            ActiveHostID = r.ReadColumn<int>("active_instance_host_id");
            Clustered = r.ReadColumn<bool>("clustered");
            CaseSensitive = r.ReadColumn<bool>("case_sensitive");
            IsIntegratedSecurityOnly = r.ReadColumn<bool>("is_integrated_security_only");
            SqlVersion = r.ReadColumn<string>("sql_version");
            SqlEdition = r.ReadColumn<string>("sql_edition");
            Port = r.ReadColumn<int>("port");
            LastUpdate = r.ReadColumn<DateTime>("last_update");
            RegisteredDate = r.ReadColumn<DateTime>("registered_date");
            FirstDiscovered = r.ReadColumn<DateTime>("first_discovered");
            LastDiscovered = r.ReadColumn<DateTime>("last_discovered");
            Enabled = r.ReadColumn<bool>("enabled");
            Deleted = r.ReadColumn<bool>("deleted");
            Owner = r.ReadColumn<string>("owner");
            Location = r.ReadColumn<string>("location");
            Comments = r.ReadColumn<string>("comments");
            ResponseTime = r.ReadColumn<long>("response_time");
            Availability = r.ReadColumn<int>("availability");
            AvailabilityCode = r.ReadColumn<int>("availability_code");
            AvailabilityDate = r.ReadColumn<DateTime>("availability_date");
            PercentProcessorTime = r.ReadColumn<int>("percent_processor_time");
            PercentMemory = r.ReadColumn<int>("percent_memory");
            UserConnections = r.ReadColumn<short>("user_connections");
            LoginsPerSec = r.ReadColumn<long>("logins_per_sec");
            LogoutsPerSec = r.ReadColumn<long>("logouts_per_sec");
            Transactions = r.ReadColumn<long>("transactions");
            PerformanceDate = r.ReadColumn<DateTime>("performance_date");
            // Runs last so that the token defaults above are already in place when it may
            // overwrite them.
            LoadSecurityAttributes(r.ReadColumn<int>("security_model"), r.ReadColumn<string>("attributes"));
        }

        /// <summary>
        /// Expects the string returned by QuickDecrypt to hold up to four fields separated by the
        /// null character, in this order: SQL user, SQL password, Windows user, Windows password.
        /// This is the layout SecurityAttributes produces. Missing trailing fields stay empty. Any
        /// exception is logged and not rethrown, which leaves the default tokens, so a bad
        /// attributes value does not stop the row from loading.
        /// </summary>
        private void LoadSecurityAttributes(int security_model, string authData)
        {
            if (string.IsNullOrEmpty(authData))
                return;

            try
            {
                //decrypt and split
                string s = EncryptionHelper.QuickDecrypt(authData);
                // "\0"[0] is the null character, the same separator SecurityAttributes inserts.
                // For example, "sa\0pw" splits into two fields, which fill only the SQL pair and
                // leave the Windows credentials empty.
                string[] authValues = s.Split("\0"[0]);

                //map attributes to auth tokens
                var sqlUsername = String.Empty;
                var sqlPassword = String.Empty;
                var win32Username = String.Empty;
                var win32Password = String.Empty;

                if (authValues != null)
                {
                    if (authValues.Count() > 0)
                        sqlUsername = authValues[0];

                    if (authValues.Count() > 1)
                        sqlPassword = authValues[1];

                    if (authValues.Count() > 2)
                        win32Username = authValues[2];

                    if (authValues.Count() > 3)
                        win32Password = authValues[3];
                }

                // A SQL token is built only for a non-integrated model with both a user name and a
                // password present. Otherwise the integrated default remains, even if a name was
                // stored.
                var securityModel = (SqlServerSecurityModel)security_model;
                if (securityModel != SqlServerSecurityModel.IntegratedSecurity &&
                    !string.IsNullOrEmpty(sqlUsername) &&
                    !string.IsNullOrEmpty(sqlPassword))
                {
                    this.SqlAuthToken = new SqlServerAuthToken(sqlUsername, sqlPassword, securityModel);
                }

                // The WMI token likewise needs both parts, and a user name without a password is
                // ignored.
                if (!string.IsNullOrEmpty(win32Username) && !string.IsNullOrEmpty(win32Password))
                {
                    this.WmiAuthToken = new AuthToken(win32Username, win32Password);
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("Exception reading instance security settings", ex);
            }
        }

        /// <summary>
        /// Inverse of LoadSecurityAttributes: joins the four credential parts with null characters
        /// and passes the result through QuickEncrypt. Null tokens fall back to the same defaults
        /// the reader constructor uses, so the property can be read on a freshly constructed
        /// instance.
        /// </summary>
        public string SecurityAttributes
        {
            get
            {
                var wmiToken = WmiAuthToken ?? AuthToken.Empty;
                var sqlToken = SqlAuthToken ?? SqlServerAuthToken.DefaultIntegrated;
                var data = sqlToken.Username + '\0' + sqlToken.Password + '\0' + wmiToken.Username + '\0' + wmiToken.Password;
                return EncryptionHelper.QuickEncrypt(data);
            }
        }

        #region ICloneable Members

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the clone shares its token objects and other
        /// reference-typed values with the original.
        /// </summary>
        public object Clone()
        {
            Instance instance = this.MemberwiseClone() as Instance;
            if (instance != null)
            {
                instance.SqlAuthToken = this.SqlAuthToken;
            }
            return instance;
        }

        #endregion 

        /// <summary>
        /// Hashes on Name alone, while Equals also compares ID and SqlAuthToken. Instances that are
        /// equal share a name, so they hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Name.GetHashCode();
        }

        /// <summary>
        /// Equal only when ID, Name and SqlAuthToken all match. Name uses an ordinal,
        /// case-sensitive string comparison, and the same instance with changed credentials
        /// compares unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            Instance objecToCompare = obj as Instance;
            if (objecToCompare == null)
                return base.Equals(obj);

            return this.ID == objecToCompare.ID &&
                    this.Name == objecToCompare.Name &&
                    this.SqlAuthToken.Equals(objecToCompare.SqlAuthToken);
        }

        /// <summary>
        /// Uses the current SqlAuthToken, so credentials loaded from the attributes column, or set
        /// later, take effect on the next connection.
        /// </summary>
        public SqlServerConnectionInfo GetConnectionInfo()
        {
            return new SqlServerConnectionInfo(this.Name, this.SqlAuthToken);
        }

        /// <summary>
        /// Opens a connection to this instance.
        /// </summary>
        /// <param name="retry">Use a retry policy when open the connection.</param>
        /// <returns>An open connection object</returns>
        public ISqlConnection OpenConnection(bool retry)
        {
            return SqlServerHelper.OpenConnection(GetConnectionInfo(), retry);
        }

        /// <summary>
        /// Opens a connection to this instance.
        /// </summary>
        /// <returns>An initialized and open connection object.</returns>
        public ISqlConnection OpenConnection()
        {
            // The parameterless overload always asks for the retry policy.
            return OpenConnection(true);
        }

        #region Sql Parameters

        /// <summary>
        /// Appends p to the standard list only when it is not null, which lets a caller add one
        /// extra parameter to the standard set.
        /// </summary>
        public List<SqlParameter> GetSqlParameters(SqlParameter p)
        {
            List<SqlParameter> paramList = GetSqlParameters();
            if (p != null)
                paramList.Add(p);
            return paramList;
        }

        public List<SqlParameter> GetSqlParameters()
        {
            return new List<SqlParameter>
            {
                SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar, 256, string.IsNullOrEmpty(Name) ? null : Name.Trim().ToUpper()),
                SqlServerHelper.NewParameter("@enabled", SqlDbType.Bit, Enabled),
                SqlServerHelper.NewParameter("@security_model", SqlDbType.Int, (int)(SqlAuthToken ?? SqlServerAuthToken.DefaultIntegrated).SecurityModel),
                SqlServerHelper.NewParameter("@use_ole_for_wmi", SqlDbType.Bit, UseOleForWmi),
                SqlServerHelper.NewParameter("@clustered", SqlDbType.Bit, Clustered),
                SqlServerHelper.NewParameter("@case_sensitive", SqlDbType.Bit, CaseSensitive),
                SqlServerHelper.NewParameter("@is_integrated_security_only", SqlDbType.Bit, IsIntegratedSecurityOnly),
                SqlServerHelper.NewParameter("@sql_version", SqlDbType.NVarChar, 128, string.IsNullOrEmpty(SqlVersion) ? null : SqlVersion),
                SqlServerHelper.NewParameter("@sql_edition", SqlDbType.NVarChar, 128, string.IsNullOrEmpty(SqlEdition) ? null : SqlEdition),
                SqlServerHelper.NewParameter("@port", SqlDbType.Int, Port > 0 ? Port : (object)DBNull.Value),
                SqlServerHelper.NewParameter("@attributes", SqlDbType.NVarChar, -1, this.SecurityAttributes),
                SqlServerHelper.NewParameter("@owner", SqlDbType.NVarChar, 256, Owner),
                SqlServerHelper.NewParameter("@location", SqlDbType.NVarChar, 256, Location),
                SqlServerHelper.NewParameter("@comments", SqlDbType.NVarChar, 2048, Comments)
            };
        }

        #endregion
        
    }
}

/*
 * Holds SQL Server credentials and a security model in readonly fields, for sharing and
 * serialization. Equality requires the same security model and password and a case-insensitive
 * username match. The hash is computed once from the lower-cased username and the password, then
 * recomputed after deserialization, so equal tokens share a hash.
 */
using System;

using System.Runtime.Serialization;

using Melretro.SQLelements.Common.Helpers;

namespace Melretro.SQLelements.Common.SqlServer
{
    /// <summary>
    /// Container for SQLServer authentication information
    /// </summary>
    [Serializable]
    public sealed class SqlServerAuthToken : IEquatable<SqlServerAuthToken>
    {
        // sample default tokens
        public static SqlServerAuthToken DefaultIntegrated = new SqlServerAuthToken(String.Empty, String.Empty, SqlServerSecurityModel.Integrated);
        /// <summary>
        /// Shared sample instances; sharing is possible because a token's fields cannot change
        /// after construction.
        /// </summary>
        public static SqlServerAuthToken DefaultUser = new SqlServerAuthToken("sa", String.Empty, SqlServerSecurityModel.User);

        private readonly string username;
        private readonly string password;
        private readonly SqlServerSecurityModel securityModel;

        /// <summary>
        /// OptionalField lets streams without this field still deserialize; OnDeserializedMethod
        /// then recomputes it instead of trusting the stored value.
        /// </summary>
        [OptionalField]
        private int hashcode;

        /// <summary>
        /// Initializes a new token container
        /// </summary>
        /// <param name="username">username</param>
        /// <param name="password">password</param>
        /// <param name="securityModel">preferred security model</param>
        /// <exception cref="ArgumentNullException">is thrown if username or password are null.</exception>
        public SqlServerAuthToken(string username, string password, SqlServerSecurityModel securityModel)
        {
            ArgumentHelper.AssertNotNull(username, "username");
            ArgumentHelper.AssertNotNull(password, "password");

            this.username = username;
            this.password = password;
            this.securityModel = securityModel;

            // Computed once here; the readonly fields keep it valid for the token's lifetime.
            GenerateHashcode();
        }

        /// <summary>
        /// Gets the username.
        /// </summary>
        public string Username
        {
            get { return username; }
        }

        /// <summary>
        /// Gets the password.
        /// </summary>
        public string Password
        {
            get { return password; }
        }

        /// <summary>
        /// Gets the security model to use.
        /// </summary>
        public SqlServerSecurityModel SecurityModel
        {
            get { return securityModel; }
        }

        public override string ToString()
        {
            // Prints the password's hash as eight hex digits instead of the password text.
            return String.Format("SqlServerAuthToken [SecurityModel={0}, Username={1}, Password Hashcode={2:x8}]",
                securityModel, username, password != null ? password.GetHashCode() : 0);
        }

        /// <summary>
        /// Equality compares the security model, the username ignoring case and the password.
        /// </summary>
        public override bool Equals(object obj)
        {
            if(!(obj is SqlServerAuthToken))
            {
                return false;
            }

            return Equals((SqlServerAuthToken)obj);
        }

        public override int GetHashCode()
        {
            return hashcode;
        }

        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            GenerateHashcode();
        }

        #region IEquatable Members

        public bool Equals(SqlServerAuthToken other)
        {
            if(other == null)
            {
                return false;
            }

            // The cached hash acts as a quick reject before the field checks. "SA"/"x"/User equals
            // "sa"/"x"/User, while "sa"/"X" differs because the password comparison is
            // case-sensitive.
            return hashcode.Equals(other.hashcode)
                && securityModel == other.securityModel
                && String.Equals(username != null ? username.ToLower() : String.Empty,
                    other.username != null ? other.username.ToLower() : String.Empty)
                && String.Equals(password ?? String.Empty, other.password ?? String.Empty);
        }

        #endregion

        private void GenerateHashcode()
        {
            hashcode = ArgumentHelper.GetHashCode(
                username != null ? username.ToLower() : String.Empty,
                password != null ? password : String.Empty);            
        }
    }
}

using System;
using System.Resources;
using System.Runtime.Serialization;
using Melretro.SQLelements.Common.Helpers;

namespace Melretro.SQLelements.Common.SqlServer
{
    /// <summary>
    /// Defines the basic SqlServer database token and is intended to be used to represent a database on a given server in the sql elements object system.
    /// </summary>
    [Serializable]
    public sealed class SqlServerDatabaseInfo : IEquatable<SqlServerDatabaseInfo>
    {
        /// <summary>
        /// Shared instance for the local default instance with an empty database name.
        /// </summary>
        public static readonly SqlServerDatabaseInfo Default = new SqlServerDatabaseInfo("(local)");
        private readonly string instanceName;
        private readonly string databaseName;
        /// <summary>
        /// OptionalField lets older streams that lack the field still deserialize. The hash code is
        /// rebuilt after deserialization in any case.
        /// </summary>
        [OptionalField]
        private int hashcode;
        /// <summary>
        /// Field initializers do not run during deserialization, so a stream that lacks this field
        /// leaves it false, meaning case-insensitive.
        /// </summary>
        [OptionalField]
        private readonly bool isCaseSensitive = true;
        [OptionalField]
        private string attachFileName;

        public SqlServerDatabaseInfo(string instanceName)
        {
            // This overload fixes the database name to empty; only the instance name is required.
            ArgumentHelper.AssertNotNullOrEmpty(instanceName, "instanceName");

            this.instanceName = instanceName;
            this.databaseName = String.Empty;
            this.isCaseSensitive = true;
            GenerateHashcode();
        }

        public SqlServerDatabaseInfo(string instanceName, string databaseName)
        {
            ArgumentHelper.AssertNotNullOrEmpty(instanceName, "instanceName");
            ArgumentHelper.AssertNotNull(databaseName, "databaseName");

            this.instanceName = instanceName;
            this.databaseName = databaseName;
            this.isCaseSensitive = true;
            GenerateHashcode();
        }

        public SqlServerDatabaseInfo(string instanceName, string databaseName, bool caseSensitive)
        {
            ArgumentHelper.AssertNotNullOrEmpty(instanceName, "instanceName");
            ArgumentHelper.AssertNotNull(databaseName, "databaseName");

            this.instanceName = instanceName;
            this.databaseName = databaseName;
            this.isCaseSensitive = caseSensitive;
            GenerateHashcode();
        }

        public string InstanceName
        {
            get
            {
                return instanceName;
            }
        }

        public string DatabaseName
        {
            get
            {
                return databaseName;
            }
        }

        public bool IsCaseSensitive
        {
            get
            {
                return isCaseSensitive;
            }
        }

        /// <summary>
        /// The file a LocalDB repository is attached from; it takes no part in equality.
        /// </summary>
        public string AttachFileName
        {
            get
            {
                return attachFileName;
            }
            set
            {
                attachFileName = value;
            }
        }


        /// <summary>
        /// Contract:  If Object.Equals(a,b) == true, then Object.Equal(b,a) == true
        /// </summary>
        /// <param name="obj">the object to be compared to this</param>
        /// <returns>true if the referenced object is equal to this object; otherwise false</returns>
        public override bool Equals(object obj)
        {
            if (!(obj is SqlServerDatabaseInfo))
            {
                return false;
            }

            // Equality compares the names and the case flag, using the same rule as the typed overload.
            return this.Equals((SqlServerDatabaseInfo)obj);
        }

        /// <summary>
        /// Serves as a hash function for a particular type. GetHashCode is suitable for use in hashing algorithms and data structures like a hash table.
        /// </summary>
        /// <returns>a hash code</returns>
        public override int GetHashCode()
        {
            return this.hashcode;
        }

        public override string ToString()
        {
            return String.Format("SqlServerDatabaseInfo [InstanceName={0}, DatabaseName={1}, CaseSensitive={2}, HashCode={3}]", instanceName, databaseName, isCaseSensitive, hashcode);
        }

        [OnDeserialized]
        private void OnDeserializedMethod(StreamingContext context)
        {
            // Recomputed because the hash code is derived state and may be absent from the stream.
            // This step must run after isCaseSensitive has been restored.
            GenerateHashcode();
        }
        #region IEquatable<SqlServerDatabase> Members

        public bool Equals(SqlServerDatabaseInfo other)
        {
            if(other == null)
            {
                return false;
            }

            // Instance names compare case-insensitively; database names follow the case flag,
            // which must match as well. Null returns false.
            return this.hashcode.Equals(other.hashcode)
                && this.isCaseSensitive == other.isCaseSensitive
                && String.Equals(NormalizeName(this.instanceName, false), NormalizeName(other.instanceName, false))
                && String.Equals(NormalizeName(this.databaseName, isCaseSensitive), NormalizeName(other.databaseName, isCaseSensitive));
        }

        #endregion
        private void GenerateHashcode()
        {
            // The instance name is always lowercased. The database name is lowercased only when
            // the comparison is case-insensitive. For example, ("SRV", "Db", false) and ("srv",
            // "db", false) hash alike, while ("srv", "Db", true) and ("srv", "db", true) do not.
            // The case flag is not hashed itself.
            this.hashcode = ArgumentHelper.GetHashCode(this.instanceName != null ? this.instanceName.ToLower() : String.Empty,
                this.databaseName != null ? (isCaseSensitive ? databaseName : this.databaseName.ToLower()) : String.Empty);
        }

        private static string NormalizeName(string value, bool caseSensitive)
        {
            if (value == null)
            {
                return String.Empty;
            }
            return caseSensitive ? value : value.ToLower();
        }
    }
}

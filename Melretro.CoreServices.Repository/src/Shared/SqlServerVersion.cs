using System;
using System.Data.SqlClient;

namespace Melretro.SQLelements.Common.SqlServer
{
    /// <summary>
    /// What the product does with a SQL Server instance; each needs a minimum version.
    /// </summary>
    public enum ProductFeature
    {
        SqlServer,
        Core,
        Monitoring,
        AvailabilityGroups,
        SqlServerRepository
    }

    /// <summary>
    /// The version, service level, edition and host platform of a SQL Server instance, ordered by
    /// version number.
    /// </summary>
    [Serializable]
    public sealed class SqlServerVersion : IComparable<SqlServerVersion>
    {
        public static readonly SqlServerVersion Unknown = new SqlServerVersion(new Version(0, 0), "Unknown SQL Server", String.Empty);
        public static readonly SqlServerVersion SQL7 = new SqlServerVersion(new Version(7, 0), "SQL Server 7.0", "RTM");
        public static readonly SqlServerVersion SQL2000 = new SqlServerVersion(new Version(8, 0), "SQL Server 2000", "RTM");
        public static readonly SqlServerVersion SQL2000SP3 = new SqlServerVersion(new Version(8, 0, 760), "SQL Server 2000", "SP3");
        public static readonly SqlServerVersion SQL2005 = new SqlServerVersion(new Version(9, 0), "SQL Server 2005", "RTM");
        public static readonly SqlServerVersion SQL2008 = new SqlServerVersion(new Version(10, 0), "SQL Server 2008", "RTM");
        public static readonly SqlServerVersion SQL2008R2 = new SqlServerVersion(new Version(10, 50), "SQL Server 2008 R2", "RTM");
        public static readonly SqlServerVersion SQL2012 = new SqlServerVersion(new Version(11, 0), "SQL Server 2012", "RTM");
        public static readonly SqlServerVersion SQL2014 = new SqlServerVersion(new Version(12, 0), "SQL Server 2014", "RTM");
        public static readonly SqlServerVersion SQL2016 = new SqlServerVersion(new Version(13, 0), "SQL Server 2016", "RTM");
        public static readonly SqlServerVersion SQL2017 = new SqlServerVersion(new Version(14, 0), "SQL Server 2017", "RTM");
        public static readonly SqlServerVersion SQL2019 = new SqlServerVersion(new Version(15, 0), "SQL Server 2019", "RTM");
        public static readonly SqlServerVersion SQL2022 = new SqlServerVersion(new Version(16, 0), "SQL Server 2022", "RTM");

        /// <summary>The releases from newest to oldest, which name a version by its major and minor number.</summary>
        private static readonly SqlServerVersion[] Releases = { SQL2022, SQL2019, SQL2017, SQL2016, SQL2014, SQL2012, SQL2008R2, SQL2008, SQL2005, SQL2000, SQL7 };

        private readonly Version version;
        private readonly string name;
        private readonly string serviceLevel;
        private readonly string edition;
        private readonly string platform;

        private SqlServerVersion(Version version, string name, string serviceLevel)
            : this(version, name, serviceLevel, String.Empty, String.Empty)
        {
        }

        private SqlServerVersion(Version version, string name, string serviceLevel, string edition, string platform)
        {
            this.version = version;
            this.name = name;
            this.serviceLevel = serviceLevel;
            this.edition = edition;
            this.platform = platform;
        }

        public Version Version { get { return version; } }

        /// <summary>The release name, e.g. "SQL Server 2016".</summary>
        public string Name { get { return name; } }

        /// <summary>SERVERPROPERTY('ProductLevel'), e.g. "RTM" or "SP2".</summary>
        public string ServiceLevel { get { return serviceLevel; } }

        /// <summary>SERVERPROPERTY('Edition'), e.g. "Enterprise Edition (64-bit)"; empty when not read from an instance.</summary>
        public string Edition { get { return edition; } }

        /// <summary>The operating system part of @@VERSION, e.g. "Windows NT 6.3 &lt;X64&gt; (Build 9600: )"; empty when not read from an instance.</summary>
        public string Platform { get { return platform; } }

        /// <summary>
        /// Names a version number after the release that has its major and minor number.
        /// </summary>
        public static SqlServerVersion FromVersion(Version version)
        {
            if (version == null)
            {
                return Unknown;
            }

            foreach (SqlServerVersion release in Releases)
            {
                if (release.version.Major == version.Major && release.version.Minor == version.Minor)
                {
                    return new SqlServerVersion(version, release.name, String.Empty);
                }
            }

            return new SqlServerVersion(version, String.Format("SQL Server {0}.{1}", version.Major, version.Minor), String.Empty);
        }

        /// <summary>
        /// Names a version number given as text, e.g. "13.0.5026.0"; text that is not a version
        /// number gives Unknown.
        /// </summary>
        public static SqlServerVersion FromVersion(string version)
        {
            Version parsed;
            return Version.TryParse(version, out parsed) ? FromVersion(parsed) : Unknown;
        }

        /// <summary>
        /// The version text as users see it, e.g. "SQL Server 2016 (13.0.5026.0)"; empty for none.
        /// </summary>
        public static string ToDisplayVersion(string version)
        {
            if (String.IsNullOrEmpty(version))
            {
                return String.Empty;
            }

            SqlServerVersion known = FromVersion(version);
            return known == Unknown ? version : String.Format("{0} ({1})", known.Name, version);
        }

        /// <summary>
        /// Reads the version of the named instance over a new connection with integrated security;
        /// false when it cannot be reached or read.
        /// </summary>
        public static bool TryRead(string instanceName, out SqlServerVersion version)
        {
            version = Unknown;
            try
            {
                var info = new Melretro.CoreServices.Repository.SqlServer.SqlServerConnectionInfo(instanceName, "master", SqlServerSecurityModel.Integrated, String.Empty, String.Empty);
                using (SqlConnection connection = Melretro.CoreServices.Repository.Helpers.SqlServerHelper.OpenConnection(info))
                {
                    return TryRead(connection, out version);
                }
            }
            catch (Exception e)
            {
                ExceptionLogger.Log("SqlServerVersion.TryRead(" + instanceName + ") failed.", e);
                return false;
            }
        }

        /// <summary>
        /// Reads the version of the instance the connection is open on; false when it cannot be read.
        /// </summary>
        public static bool TryRead(SqlConnection connection, out SqlServerVersion version)
        {
            using (SqlCommand command = connection.CreateCommand())
            {
                return TryRead(command, out version);
            }
        }

        public static bool TryRead(ISqlConnection connection, out SqlServerVersion version)
        {
            using (SqlCommand command = connection.CreateCommand())
            {
                return TryRead(command, out version);
            }
        }

        private static bool TryRead(SqlCommand command, out SqlServerVersion version)
        {
            version = Unknown;
            try
            {
                command.CommandText = "SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)), CAST(SERVERPROPERTY('ProductLevel') AS nvarchar(128)), " +
                    "CAST(SERVERPROPERTY('Edition') AS nvarchar(128)), @@VERSION";
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return false;
                    }

                    SqlServerVersion release = FromVersion(new Version(reader.GetString(0)));
                    string text = reader.GetString(3);
                    // @@VERSION ends with " on <platform>", e.g. "... Enterprise Edition (64-bit) on Windows NT 6.3 <X64> (Build 9600: )".
                    int on = text.LastIndexOf(" on ", StringComparison.Ordinal);
                    version = new SqlServerVersion(release.version, release.name, reader.GetString(1), reader.GetString(2),
                        on < 0 ? String.Empty : text.Substring(on + 4).Trim());
                    return true;
                }
            }
            catch (Exception e)
            {
                ExceptionLogger.Log("SqlServerVersion.TryRead failed.", e);
                return false;
            }
        }

        /// <summary>
        /// True when the version is at least the one the feature needs; an unknown version supports nothing.
        /// </summary>
        public static bool IsFeatureSupported(ProductFeature feature, SqlServerVersion version)
        {
            if (version == null || version == Unknown)
            {
                return false;
            }

            switch (feature)
            {
                case ProductFeature.SqlServer:
                    return version >= SQL2000;
                case ProductFeature.AvailabilityGroups:
                    return version >= SQL2012;
                case ProductFeature.SqlServerRepository:
                    return version >= SQL2008;
                default:
                    return version >= SQL2005;
            }
        }

        public int CompareTo(SqlServerVersion other)
        {
            return ReferenceEquals(other, null) ? 1 : version.CompareTo(other.version);
        }

        public override bool Equals(object obj)
        {
            SqlServerVersion other = obj as SqlServerVersion;
            return !ReferenceEquals(other, null) && version.Equals(other.version);
        }

        public override int GetHashCode()
        {
            return version.GetHashCode();
        }

        public override string ToString()
        {
            return String.Format("{0} {1} ({2})", name, serviceLevel, version).Replace("  ", " ");
        }

        private static int Compare(SqlServerVersion a, SqlServerVersion b)
        {
            return ReferenceEquals(a, null) ? (ReferenceEquals(b, null) ? 0 : -1) : a.CompareTo(b);
        }

        public static bool operator ==(SqlServerVersion a, SqlServerVersion b) { return Compare(a, b) == 0; }
        public static bool operator !=(SqlServerVersion a, SqlServerVersion b) { return Compare(a, b) != 0; }
        public static bool operator <(SqlServerVersion a, SqlServerVersion b) { return Compare(a, b) < 0; }
        public static bool operator >(SqlServerVersion a, SqlServerVersion b) { return Compare(a, b) > 0; }
        public static bool operator <=(SqlServerVersion a, SqlServerVersion b) { return Compare(a, b) <= 0; }
        public static bool operator >=(SqlServerVersion a, SqlServerVersion b) { return Compare(a, b) >= 0; }
    }
}

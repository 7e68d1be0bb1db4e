namespace Melretro.SQLelements.Core.Services.Jobs.Discovery {

    using System;
    using System.Data.SqlClient;
    using System.DirectoryServices.AccountManagement;
    using Melretro.SQLelements.Common.Extensions;
    using Melretro.SQLelements.Common.Helpers;

    /// <summary>
    /// An Active Directory domain whose computers are searched for SQL Server instances, with the
    /// account used to read the directory.
    /// </summary>
    public class DiscoverDomain {

        private string password;

        public DiscoverDomain() {
        }

        /// <summary>
        /// A domain added in code starts out enabled, read as the service account.
        /// </summary>
        public DiscoverDomain(string name) {
            Name = name;
            Enabled = true;
        }

        /// <summary>
        /// Reads one row of p_GetDomains. The password column holds the encrypted text.
        /// </summary>
        public DiscoverDomain(SqlDataReader reader) {
            Id = reader.ReadColumn<int>("domain_id");
            Name = reader.ReadColumn<string>("name");
            DnsName = reader.ReadColumn<string>("dns_name");
            Parent = reader.ReadColumn<string>("parent");
            Forest = reader.ReadColumn<string>("forest");
            UserName = reader.ReadColumn<string>("user_name");
            password = reader.ReadColumn<string>("password");
            Authentication = reader.ReadColumn<DomainAuthenticationOption>("authtype");
            Enabled = reader.ReadColumn<bool>("enabled");
            LastDiscovered = reader.ReadColumn<DateTime?>("last_discovered");
            LastErrorMessage = reader.ReadColumn<string>("last_exception");
        }

        public int Id { get; set; }

        /// <summary>
        /// The NetBIOS name of the domain, e.g. CORP.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The DNS name of the domain, e.g. corp.example.com.
        /// </summary>
        public string DnsName { get; set; }

        public string Parent { get; set; }

        public string Forest { get; set; }

        public string UserName { get; set; }

        public DomainAuthenticationOption Authentication { get; set; }

        public bool Enabled { get; set; }

        /// <summary>
        /// Null when the domain has never been searched.
        /// </summary>
        public DateTime? LastDiscovered { get; set; }

        /// <summary>
        /// The error of the last search; null when it succeeded.
        /// </summary>
        public string LastErrorMessage { get; set; }

        /// <summary>
        /// The field keeps only the encrypted text. The getter decrypts it on each read, and the
        /// setter encrypts whatever is given; null or empty means no password.
        /// </summary>
        public string Password {
            get { return string.IsNullOrEmpty(password) ? null : EncryptionHelper.QuickDecrypt(password); }
            set { password = string.IsNullOrEmpty(value) ? null : EncryptionHelper.QuickEncrypt(value); }
        }

        /// <summary>
        /// Returns the stored encrypted text unchanged, so it can be saved again without decrypting
        /// it.
        /// </summary>
        public string GetEncryptedPassword() {
            return password;
        }

        public void SetEncryptedPassword(string value) {
            password = value;
        }

        /// <summary>
        /// Opens the domain by its DNS name (its name when it has none), as the service account
        /// when no user name is set and as UserName otherwise. The caller disposes the context.
        /// </summary>
        public PrincipalContext GetPrincipalContext() {
            var domainName = string.IsNullOrEmpty(DnsName) ? Name : DnsName;
            if (string.IsNullOrEmpty(UserName)) {
                return new PrincipalContext(ContextType.Domain, domainName);
            }

            return new PrincipalContext(ContextType.Domain, domainName, UserName, Password);
        }
    }
}

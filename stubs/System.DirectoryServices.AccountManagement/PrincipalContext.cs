// Stand-in for System.DirectoryServices.AccountManagement, which Mono does not have. It holds only
// the members the product calls, and its directory is not Active Directory but a plain text FILE
// of computer entries, named by the appSettings key "DirectoryFile" of the running program's
// .config (a relative path is taken from AppDomain.CurrentDomain.BaseDirectory).
//
// File format: one computer per line, fields separated by a tab; blank lines and lines starting
// with '#' are ignored; trailing fields may be left out or empty:
//   <domain> TAB <computer name> TAB <dNSHostName> TAB <last logon, ISO 8601 UTC> TAB <SPNs separated by ';'>
// e.g. "corp.local	DB1	db1.corp.local	2026-12-01T10:00:00Z	MSSQLSvc/db1.corp.local:1433;HOST/DB1"
// A line holding only a domain declares that domain without a computer. Domains match
// case-insensitively. A computer without a last logon never logged on.
//
// A context can be opened only for a domain that has a line in the file; otherwise, and when no
// file is configured or it does not exist, its constructor throws PrincipalServerDownException,
// as the real one does when no domain controller answers. The file holds no accounts: a user
// name and password are accepted as given, and the context type does not change what is read.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;

namespace System.DirectoryServices.AccountManagement
{
    /// <summary>The kinds of store a context can be opened on.</summary>
    public enum ContextType
    {
        Machine,
        Domain,
        ApplicationDirectory
    }

    /// <summary>Thrown when the directory of a context cannot be reached.</summary>
    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A connection to one domain of the directory file. The domain's computers are read once,
    /// when the context is opened.
    /// </summary>
    public class PrincipalContext : IDisposable
    {
        /// <summary>The appSettings key that names the directory file.</summary>
        private const string DirectoryFileSetting = "DirectoryFile";

        private readonly List<DirectoryComputer> computers;
        private bool disposed;

        /// <summary>Opens the domain <paramref name="name"/> as the running account.</summary>
        /// <exception cref="PrincipalServerDownException">The domain is not in the directory file, or there is no file.</exception>
        public PrincipalContext(ContextType contextType, string name) : this(contextType, name, null, null)
        {
        }

        /// <summary>Opens the domain <paramref name="name"/> as <paramref name="userName"/>; the credentials are not checked.</summary>
        /// <exception cref="PrincipalServerDownException">The domain is not in the directory file, or there is no file.</exception>
        public PrincipalContext(ContextType contextType, string name, string userName, string password)
        {
            ContextType = contextType;
            Name = name;
            UserName = userName;
            computers = ReadDomain(name);
        }

        public ContextType ContextType { get; }

        /// <summary>The domain name the context was opened with.</summary>
        public string Name { get; }

        /// <summary>The user name the context was opened with; null when none was given.</summary>
        public string UserName { get; }

        /// <summary>The computers of the domain, in file order.</summary>
        internal IReadOnlyList<DirectoryComputer> Computers
        {
            get
            {
                if (disposed) throw new ObjectDisposedException(nameof(PrincipalContext));
                return computers;
            }
        }

        public void Dispose()
        {
            disposed = true;
        }

        /// <summary>Returns the computers of <paramref name="domain"/>, or throws when the file does not know the domain.</summary>
        private static List<DirectoryComputer> ReadDomain(string domain)
        {
            string path = ConfigurationManager.AppSettings[DirectoryFileSetting];
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(domain))
            {
                throw new PrincipalServerDownException("The server could not be contacted.");
            }
            path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
            if (!File.Exists(path))
            {
                throw new PrincipalServerDownException("The server could not be contacted.");
            }

            var result = new List<DirectoryComputer>();
            bool domainFound = false;
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;

                string[] fields = line.Split('\t');
                if (!string.Equals(Field(fields, 0), domain.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                domainFound = true;

                string name = Field(fields, 1);
                if (name.Length == 0) continue;

                DateTime? lastLogon = null;
                string logon = Field(fields, 3);
                if (logon.Length > 0)
                {
                    DateTime parsed;
                    if (!DateTime.TryParse(logon, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed))
                    {
                        throw new FormatException(string.Format("{0}, line {1}: '{2}' is not an ISO 8601 last logon time.", path, i + 1, logon));
                    }
                    lastLogon = parsed;
                }

                var spns = new List<string>();
                foreach (string spn in Field(fields, 4).Split(';'))
                {
                    if (spn.Trim().Length > 0) spns.Add(spn.Trim());
                }

                string dnsHostName = Field(fields, 2);
                result.Add(new DirectoryComputer(name, dnsHostName.Length == 0 ? null : dnsHostName, lastLogon, spns));
            }

            if (!domainFound)
            {
                throw new PrincipalServerDownException("The server could not be contacted.");
            }
            return result;
        }

        private static string Field(string[] fields, int index)
        {
            return index < fields.Length ? fields[index].Trim() : string.Empty;
        }
    }

    /// <summary>One computer line of the directory file.</summary>
    internal sealed class DirectoryComputer
    {
        internal DirectoryComputer(string name, string dnsHostName, DateTime? lastLogonUtc, List<string> servicePrincipalNames)
        {
            Name = name;
            DnsHostName = dnsHostName;
            LastLogonUtc = lastLogonUtc;
            ServicePrincipalNames = servicePrincipalNames;
        }

        internal string Name { get; }

        /// <summary>Null when the line gives none.</summary>
        internal string DnsHostName { get; }

        /// <summary>Null when the computer never logged on.</summary>
        internal DateTime? LastLogonUtc { get; }

        internal List<string> ServicePrincipalNames { get; }
    }
}

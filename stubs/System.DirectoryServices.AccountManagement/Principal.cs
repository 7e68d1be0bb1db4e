// Stand-in for the principal classes of System.DirectoryServices.AccountManagement, which Mono does
// not have; only the members the product calls. Principals here come from the directory file
// described in PrincipalContext.cs, and only computers are kept there.
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.DirectoryServices.AccountManagement
{
    /// <summary>Comparisons for the conditions of an <see cref="AdvancedFilters"/>.</summary>
    public enum MatchType
    {
        Equals,
        NotEquals,
        GreaterThan,
        GreaterThanOrEquals,
        LessThan,
        LessThanOrEquals
    }

    /// <summary>Names the directory object class that a principal class stands for.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DirectoryObjectClassAttribute : Attribute
    {
        public DirectoryObjectClassAttribute(string objectClass)
        {
            ObjectClass = objectClass;
        }

        public string ObjectClass { get; }
    }

    /// <summary>Names the relative distinguished name prefix (e.g. "CN") of a principal class.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DirectoryRdnPrefixAttribute : Attribute
    {
        public DirectoryRdnPrefixAttribute(string rdnPrefix)
        {
            RdnPrefix = rdnPrefix;
        }

        public string RdnPrefix { get; }
    }

    /// <summary>Names the directory attribute that a property of a principal class reads and writes.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DirectoryPropertyAttribute : Attribute
    {
        public DirectoryPropertyAttribute(string schemaAttributeName)
        {
            SchemaAttributeName = schemaAttributeName;
        }

        public string SchemaAttributeName { get; }
    }

    /// <summary>A directory object: its name and its attributes, by attribute name.</summary>
    public abstract class Principal : IDisposable
    {
        private readonly Dictionary<string, object[]> extensions = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);

        internal Principal(PrincipalContext context)
        {
            if (context == null) throw new ArgumentException("Context cannot be null.", nameof(context));
            Context = context;
        }

        /// <summary>The context the principal was created in or found through.</summary>
        public PrincipalContext Context { get; }

        public string Name { get; set; }

        public void Dispose()
        {
        }

        /// <summary>Returns the values of <paramref name="attribute"/>; an empty array when it has none.</summary>
        protected object[] ExtensionGet(string attribute)
        {
            object[] values;
            return extensions.TryGetValue(attribute, out values) ? (object[])values.Clone() : new object[0];
        }

        /// <summary>Sets <paramref name="attribute"/> to <paramref name="value"/>: null clears it, an object[] gives several values.</summary>
        protected void ExtensionSet(string attribute, object value)
        {
            if (value == null)
            {
                extensions.Remove(attribute);
            }
            else
            {
                object[] values = value as object[];
                extensions[attribute] = values != null ? (object[])values.Clone() : new[] { value };
            }
        }

        /// <summary>Lets the searcher fill the attributes of the principals it finds.</summary>
        internal void SetExtension(string attribute, object value)
        {
            ExtensionSet(attribute, value);
        }
    }

    /// <summary>A principal that can log on.</summary>
    public abstract class AuthenticablePrincipal : Principal
    {
        internal AuthenticablePrincipal(PrincipalContext context) : base(context)
        {
            AdvancedSearchFilter = new AdvancedFilters();
        }

        /// <summary>Search conditions that have no property of their own, used when the principal is a query filter.</summary>
        public AdvancedFilters AdvancedSearchFilter { get; }
    }

    /// <summary>The search conditions of a query filter beyond its properties.</summary>
    public class AdvancedFilters
    {
        internal AdvancedFilters()
        {
        }

        /// <summary>Null when no last logon condition is set.</summary>
        internal DateTime? LastLogonUtc { get; private set; }

        internal MatchType LastLogonMatch { get; private set; }

        /// <summary>
        /// Keeps only principals whose last logon compares with <paramref name="lastLogonTime"/> as
        /// <paramref name="match"/> says; a local or unspecified time is taken as local. A later call
        /// replaces the condition. A computer that never logged on matches only NotEquals, as with
        /// an LDAP filter on an absent attribute.
        /// </summary>
        public void LastLogonTime(DateTime lastLogonTime, MatchType match)
        {
            LastLogonUtc = lastLogonTime.ToUniversalTime();
            LastLogonMatch = match;
        }

        /// <summary>Returns true when <paramref name="lastLogonUtc"/> meets the last logon condition, or there is none.</summary>
        internal bool Matches(DateTime? lastLogonUtc)
        {
            if (LastLogonUtc == null) return true;
            if (lastLogonUtc == null) return LastLogonMatch == MatchType.NotEquals;
            int order = lastLogonUtc.Value.CompareTo(LastLogonUtc.Value);
            switch (LastLogonMatch)
            {
                case MatchType.Equals: return order == 0;
                case MatchType.NotEquals: return order != 0;
                case MatchType.GreaterThan: return order > 0;
                case MatchType.GreaterThanOrEquals: return order >= 0;
                case MatchType.LessThan: return order < 0;
                case MatchType.LessThanOrEquals: return order <= 0;
                default: return false;
            }
        }
    }

    /// <summary>A computer account.</summary>
    public class ComputerPrincipal : AuthenticablePrincipal
    {
        public ComputerPrincipal(PrincipalContext context) : base(context)
        {
            ServicePrincipalNames = new PrincipalValueCollection<string>();
        }

        /// <summary>The service principal names registered for the computer, e.g. "MSSQLSvc/db1.corp.local:1433".</summary>
        public PrincipalValueCollection<string> ServicePrincipalNames { get; }
    }

    /// <summary>The values of a multi-valued principal property.</summary>
    public class PrincipalValueCollection<T> : IEnumerable<T>
    {
        private readonly List<T> values = new List<T>();

        internal PrincipalValueCollection()
        {
        }

        internal void AddRange(IEnumerable<T> items)
        {
            values.AddRange(items);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

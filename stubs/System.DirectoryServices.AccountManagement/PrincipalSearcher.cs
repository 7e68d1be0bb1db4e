// Stand-in for PrincipalSearcher of System.DirectoryServices.AccountManagement, which Mono does not
// have; only the members the product calls. It searches the computers of the directory file
// described in PrincipalContext.cs, and of the query filter it uses only the condition set by
// AdvancedSearchFilter.LastLogonTime.
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.DirectoryServices.AccountManagement
{
    /// <summary>Finds the principals of a context that match a query filter principal.</summary>
    public class PrincipalSearcher : IDisposable
    {
        private readonly Principal queryFilter;

        /// <summary>Searches <paramref name="queryFilter"/>'s context for principals like it.</summary>
        public PrincipalSearcher(Principal queryFilter)
        {
            if (queryFilter == null) throw new ArgumentNullException(nameof(queryFilter));
            this.queryFilter = queryFilter;
        }

        /// <summary>
        /// Returns, in file order, each computer of the filter's domain that meets the filter's last
        /// logon condition, as an instance of the filter's own type (which needs a public
        /// constructor taking a <see cref="PrincipalContext"/>) with Name, ServicePrincipalNames
        /// and the dNSHostName attribute filled. A filter that is not a computer finds nothing.
        /// </summary>
        public PrincipalSearchResult<Principal> FindAll()
        {
            var found = new List<Principal>();
            var filter = queryFilter as ComputerPrincipal;
            if (filter != null)
            {
                foreach (DirectoryComputer computer in filter.Context.Computers)
                {
                    if (!filter.AdvancedSearchFilter.Matches(computer.LastLogonUtc)) continue;

                    var principal = (ComputerPrincipal)Activator.CreateInstance(filter.GetType(), filter.Context);
                    principal.Name = computer.Name;
                    principal.ServicePrincipalNames.AddRange(computer.ServicePrincipalNames);
                    principal.SetExtension("dNSHostName", computer.DnsHostName);
                    found.Add(principal);
                }
            }
            return new PrincipalSearchResult<Principal>(found);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>The principals a search found.</summary>
    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> items;

        internal PrincipalSearchResult(List<T> items)
        {
            this.items = items;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}

namespace Melretro.SQLelements.Core.Services.Jobs.Discovery {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.NetworkInformation;

    using Melretro.SQLelements.Common;

    using TracerX;

    /// <summary>
    /// Finds the domains that discovery can search without being told: the domain this computer
    /// belongs to.
    /// </summary>
    public static class DomainDiscovery {

        /// <summary>
        /// The log x field.
        /// </summary>
        private static readonly Logger logX = Logger.GetLogger("DomainDiscovery");

        /// <summary>
        /// Returns the domains found that are not in <paramref name="known"/> (matched by name or
        /// DNS name, ignoring case), as new enabled domains read as the service account. The list
        /// is empty when this computer is in no domain or its domain is already known.
        /// </summary>
        /// <param name="known">The domains already stored; may be null.</param>
        public static List<DiscoverDomain> Discover(List<DiscoverDomain> known) {
            var result = new List<DiscoverDomain>();
            string dnsName;
            try {
                dnsName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            }
            catch (Exception ex) {
                ExceptionLogger.Log(logX, "Could not read the domain of this computer", ex);
                return result;
            }

            dnsName = (dnsName ?? string.Empty).Trim().TrimEnd('.');
            // Linux reports "(none)" when no NIS/DNS domain is set.
            if (dnsName.Length == 0 || dnsName.Equals("(none)", StringComparison.OrdinalIgnoreCase)) {
                logX.Debug("This computer is not in a domain");
                return result;
            }

            var name = dnsName.Split('.')[0].ToUpperInvariant();
            var isKnown = known != null && known.Any(d => Matches(d.Name, name, dnsName) || Matches(d.DnsName, name, dnsName));
            if (isKnown) {
                logX.DebugFormat("Domain {0} is already known", dnsName);
                return result;
            }

            logX.InfoFormat("Discovered domain {0} ({1})", name, dnsName);
            result.Add(new DiscoverDomain(name) { DnsName = dnsName });
            return result;
        }

        /// <summary>
        /// True when <paramref name="value"/> equals either name, ignoring case.
        /// </summary>
        private static bool Matches(string value, string name, string dnsName) {
            return !string.IsNullOrEmpty(value)
                   && (value.Equals(name, StringComparison.OrdinalIgnoreCase)
                       || value.Equals(dnsName, StringComparison.OrdinalIgnoreCase));
        }
    }
}

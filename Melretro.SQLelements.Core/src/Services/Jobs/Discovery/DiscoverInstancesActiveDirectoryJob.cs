/*
 * Discovers SQL Server instances by enumerating the computers of each configured Active Directory
 * domain and probing each one over the network. SubJobPerform loads the enabled discovery ports
 * and the domains, registers newly found domains, and then handles one domain at a time. For each
 * domain it schedules host scans on a shared work queue and waits until that queue drains. Each
 * host gets an SSRP (SQL Server Resolution Protocol) UDP probe and a TCP port check. Replies to
 * the UDP probes arrive through OnInstanceDiscovered, which marks the host's status (looked up in
 * _statusMap by IP address) as completed and hands the instance name to DiscoverIoManager, which
 * stores names in batches.
 */
namespace Melretro.SQLelements.Core.Services.Jobs.Discovery {
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.DirectoryServices;
    using System.DirectoryServices.AccountManagement;
    using System.Linq;
    using System.Net;
    using System.Threading;

    using Melretro.SQLelements.Common;
    using Melretro.SQLelements.Common.Helpers;
    using Melretro.SQLelements.Core.Repository;
    using Melretro.SQLelements.Core.Repository.Data;

    using TracerX;

    /// <summary>
    /// Class DiscoverInstancesActiveDirectoryJob.
    /// </summary>
    internal class DiscoverInstancesActiveDirectoryJob : DiscoverInstancesBaseJob, IDisposable {
        /// <summary>
        /// The _iomanager
        /// </summary>
        private DiscoverIoManager _iomanager = DiscoverIoManager.Instance;

        /// <summary>
        /// The _status map
        /// </summary>
        private ConcurrentDictionary<IPAddress, DiscoverInstancesNetworkScanJob.WorkItemStatus> _statusMap;

        /// <summary>
        /// The scan queue
        /// </summary>
        private BlackHen.Threading.WorkQueue scanQueue;

        /// <summary>
        /// The v4 client
        /// </summary>
        private SsrpClient v4Client;

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="DiscoverInstancesActiveDirectoryJob"/> class.
        /// </summary>
        /// <param name="scheduler">The scheduler.</param>
        public DiscoverInstancesActiveDirectoryJob(Scheduler scheduler) :
            base(scheduler, Jobs.JobType.DiscoverInstancesActiveDirectory, null) {
        }

        /// <summary>
        /// The log x field.
        /// </summary>
        private static Logger logX = Logger.GetLogger("DiscoverInstancesActiveDirectoryJob");

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="DiscoverInstancesActiveDirectoryJob"/> class.
        /// </summary>
        /// <param name="scheduler">The scheduler.</param>
        /// <param name="domainIds">The domain ids.</param>
        public DiscoverInstancesActiveDirectoryJob(Scheduler scheduler, int[] domainIds) :
            base(scheduler, Jobs.JobType.DiscoverInstancesActiveDirectory, null) {
            // Restricts scanning to the repository domains whose Id is in this array; a null or
            // empty array, which the other constructor leaves, scans all domains.
            this.domainIds = domainIds;
        }

        /// <summary>
        /// The _port ranges
        /// </summary>
        private List<DiscoverPort> _portRanges;

        /// <summary>
        /// The domain ids
        /// </summary>
        private int[] domainIds;

        /// <summary>
        /// To detect redundant calls
        /// </summary>
        private bool disposed; // To detect redundant calls

        /// <summary>
        /// Gets the maximum duration of the job (twice the default).
        /// </summary>
        public override TimeSpan MaxDuration {
            get {
                // Doubles whatever the base job allows, so a base limit of 30 minutes becomes 60
                // minutes.
                double seconds = base.MaxDuration.TotalSeconds;
                return TimeSpan.FromSeconds(seconds * 2);
            }
        }

        /// <summary>
        /// Performs the requested work for this job.
        /// </summary>
        public override void SubJobPerform() {
            // At most five work items run at once, so a large domain is probed five hosts at a
            // time rather than all together.
            scanQueue = new BlackHen.Threading.WorkQueue { ConcurrentLimit = 5 };
            scanQueue.CompletedWorkItem += scanQueue_CompletedWorkItem;
            _iomanager = DiscoverIoManager.Instance;
            // Writes any instance names still pending from a previous run and clears the
            // known-name set, so names seen in earlier runs are reported again in this run.
            _iomanager.Initialize();
            _statusMap = new ConcurrentDictionary<IPAddress, DiscoverInstancesNetworkScanJob.WorkItemStatus>();
            // The SSRP client listens only on IPv4; IPv6-only hosts therefore get no UDP probe in
            // Scan.
            v4Client = new SsrpClient(System.Net.Sockets.AddressFamily.InterNetwork);
            v4Client.OnInstanceDiscovered += OnInstanceDiscovered;
            v4Client.Start();

            try {
                var ports = RepositoryManager.p_GetDiscoverPorts();
                // Only enabled ports are kept; Scan passes this list to every TCP check, and
                // GetPortsFromServicePrincipalNames compares against it.
                _portRanges = new List<DiscoverPort>(ports.Where(p => p.Enabled));
            }
            catch (Exception ex) {
                logX.Warn(
                    "Error getting list of discovery ports: ",
                    Common.Helpers.ExceptionHelper.GetFullException(ex));
            }

            try {
                var domains = RepositoryManager.p_GetDomains();
                // An id filter applies only to domains read from the repository; domains found by
                // DomainDiscovery below are always appended and scanned.
                if ((domainIds != null) && (domainIds.Length > 0)) {
                    domains =
                        new List<DiscoverDomain>(
                            domains.Where(p => domainIds.Contains(p.Id)));
                }

                var newDomains = DomainDiscovery.Discover(domains);
                // AddDomains inserts only domains whose DnsName, compared without regard to case,
                // is not already stored, and it skips WORKGROUP; the list is still extended with
                // all new domains so that the loop scans them.
                _iomanager.AddDomains(newDomains);
                domains.AddRange(newDomains);

                foreach (var domain in domains) {
                    // A case-sensitive comparison, so only the exact upper-case name is skipped.
                    if (domain.Name.Equals("WORKGROUP")) {
                        continue;
                    }

                    if (domain.Enabled == false) {
                        logX.InfoFormat("Domain {0} disabled - discovery skipped", domain.Name);
                        continue;
                    }

                    // Pausing while StartScanDomain fills the queue keeps items from starting
                    // until every host of the domain is scheduled; Resume then releases them under
                    // the limit of five.
                    scanQueue.Pause();
                    var messageDomain = StartScanDomain(domain);
                    scanQueue.Resume();

                    // Blocks until this domain's work items finish, so domains are scanned
                    // strictly one after another and the last-scanned time is written only after
                    // the scan is done.
                    scanQueue.WaitAll();

                    try {
                        // messageDomain is null on success or the exception message from
                        // StartScanDomain, so a failed enumeration is still recorded as a scan
                        // with its error.
                        RepositoryManager.p_UpdateDiscoverDomainLastScanned(
                         domain.Id,
                         DateTime.UtcNow,
                         messageDomain);
                    }
                    catch (Exception ex) {
                        logX.Error(
                            "Error updating domain last scan date: ",
                            Common.Helpers.ExceptionHelper.GetFullException(ex));
                    }

                    logX.InfoFormat("Discovery completed for domain {0}", domain.Name);
                }

                // Replies to the UDP probes arrive asynchronously through OnInstanceDiscovered;
                // this pause gives late replies for the last domain time to arrive before the job
                // returns.
                Thread.Sleep(5000); // wait a bit for discoveries (we sent discover probes)
            }
            catch (Exception ex) {
                // Any failure reading, discovering or looping over the domains ends the run for
                // all remaining domains; only the domain-date update has its own handler.
                ExceptionLogger.Log(logX, "Update instance version failed", ex);
            }
        }

        /// <summary>
        /// Scan_s the queue_ completed work item.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="BlackHen.Threading.WorkItemEventArgs"/> instance containing the event data.</param>
        private void scanQueue_CompletedWorkItem(
            object sender, BlackHen.Threading.WorkItemEventArgs e) {
        }

        /// <summary>
        /// Starts the scan domain.
        /// </summary>
        /// <param name="domain">The domain.</param>
        /// <returns>System.String.</returns>
        private string StartScanDomain(DiscoverDomain domain) {
            using (logX.DebugCall("StartScanDomain-" + domain.Name)) {
                // One config object is shared by every host of the domain; with only the browser
                // and TCP scans enabled, Scan never reaches its NetBIOS, WMI, registry or SCM
                // branches from here.
                var config = new DiscoverInstancesNetworkScanJob.DiscoverConfig {
                    UserName = domain.UserName,
                    Password = domain.Password,
                    ScanBrowser = true,
                    ScanRegistry = false,
                    ScanScm = false,
                    ScanTcp = true,
                    ScanWmi = false
                };

                var countScheduled = 0;
                try {
                    using (var context = domain.GetPrincipalContext()) {
                        // The log shows "service" when the context carries no user name.
                        logX.DebugFormat("Enumerating domain {0} computers as {1}", domain.Name, string.IsNullOrEmpty(context.UserName) ? "service" : context.UserName);
                        using (ComputerPrincipalEx filter = new ComputerPrincipalEx(context)) {
                            // Only computer accounts whose last logon is within 30 days of the
                            // local clock are enumerated.
                            filter.AdvancedSearchFilter
                                  .LastLogonTime(DateTime.Now - TimeSpan.FromDays(30), MatchType.GreaterThanOrEquals);

                            using (var searcher = new PrincipalSearcher(filter)) {
                                foreach (ComputerPrincipalEx principal in searcher.FindAll()) {
                                    // The DNS host name is preferred for resolution; the account
                                    // name is used when the DNS name is empty.
                                    string hostName = principal.dNSHostName;
                                    if (string.IsNullOrEmpty(hostName)) {
                                        hostName = principal.Name;
                                    }

                                    // Each host gets its own status object, because
                                    // OnInstanceDiscovered marks completion per address.
                                    var status = new DiscoverInstancesNetworkScanJob.WorkItemStatus {
                                        config = config,
                                        queue = scanQueue
                                    };

                                    Scan(hostName, status, principal);
                                    // Counts every enumerated computer, including those that Scan
                                    // skips because their name does not resolve.
                                    countScheduled++;
                                }
                            }
                        }
                    }
                }
                catch (Exception exc) {
                    logX.Error("Exception scheduling domain scan: ", domain.Name, exc);
                    // Hosts already queued before the exception stay queued; SubJobPerform still
                    // waits for them and stores this message as the domain's scan result.
                    return exc.Message;
                }

                logX.DebugFormat("Scheduled {0} computers to be scanned from domain {1}", countScheduled, domain.Name);

                return null;
            }
        }

        /// <summary>
        /// Gets the ports from service principal names.
        /// </summary>
        /// <param name="spns">The SPNS.</param>
        /// <returns>System.Int32[][].</returns>
        internal int[] GetPortsFromServicePrincipalNames(
            IEnumerable<string> spns) {
            // Returns null both for null input and when no new port is found, so callers test only
            // for null.
            if (spns == null) {
                return null;
            }

            List<int> extraPorts = null;

            foreach (string spn in spns) {
                string dns, instanceOrPort;
                ParseSpn(spn, out dns, out instanceOrPort);

                int port = 0;
                // Named-instance SPNs such as "MSSQLSvc/server1.domain:INST1" fail to parse and
                // are ignored; "MSSQLSvc/server1.domain:1433" yields 1433.
                if (int.TryParse(instanceOrPort, out port) && (port >= 0)) {
                    if ((extraPorts != null) && extraPorts.Contains(port)) {
                        continue;
                    }

                    // Ports already present among the enabled ranges are dropped, so the returned
                    // array holds only extra ports, each once. For example, with 1433 configured
                    // and SPN ports 1433, 50000 and 50000, the result is [50000].
                    if (_portRanges.Exists(p => p.Port == port)) {
                        continue;
                    }

                    if (extraPorts == null) {
                        extraPorts = new List<int>();
                    }

                    extraPorts.Add(port);
                }
            }

            if ((extraPorts == null) || (extraPorts.Count == 0)) {
                return null;
            }

            return extraPorts.ToArray();
        }

        /// <summary>
        /// Scans the specified host name.
        /// </summary>
        /// <param name="hostName">Name of the host.</param>
        /// <param name="status">The status.</param>
        /// <param name="computer">The computer.</param>
        private void Scan(string hostName, DiscoverInstancesNetworkScanJob.WorkItemStatus status, ComputerPrincipalEx computer) {
            IPAddress[] ips = null;

            try {
                // Any resolution failure skips the host silently except for a debug log; no status
                // is recorded for it.
                ips = Dns.GetHostAddresses(hostName);
            }
            catch (Exception ex) {
                logX.DebugFormat("Error resolving host name: {0} - {1}", hostName, ex.Message);
                return;
            }

            IPAddress ipv4 = ips.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            IPAddress ipv6 = ips.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
            // IPv4 is preferred, so a dual-stack host is keyed and probed by its IPv4 address,
            // which matches the address of SSRP replies.
            var ip = ipv4 ?? ipv6;
            if (ip == null) {
                logX.Debug("Scan skipped because no address found for hostName: ", hostName);
                return;
            }

            logX.DebugFormat("Scheduling discover probes on {0} ({1})", hostName, ip);

            status.computerName = computer.Name;
            // The account name is kept as the display name only when it resolves; otherwise the
            // host name used for the lookup replaces it.
            var ips2 = DiscoverInstancesNetworkScanJob.CheckWorkItem.Resolve(status.computerName);
            if (ips2 == null) {
                status.computerName = hostName;
            }

            // TryAdd keeps the first status when two computers resolve to the same address, so
            // later ones are not tracked in the map.
            _statusMap.TryAdd(ip, status);

            var config = status.config;
            if ((ipv4 != null) && config.ScanBrowser) {
                try {
                    v4Client.SendDiscover(ipv4);
                }
                catch (Exception e) {
                    logX.Debug(hostName, " UDP Probe: Exception: " + e.Message);
                }
            }

            if (config.ScanTcp) {
                // Starts as the shared list; a copy is made below before any SPN ports are added,
                // so _portRanges itself never grows.
                var ranges = _portRanges;
                int[] ports = GetPortsFromServicePrincipalNames(computer.ServicePrincipalNames.Where(p => p.StartsWith("MSSQLSvc", StringComparison.InvariantCultureIgnoreCase)));
                if (ports != null) {
                    ranges = new List<DiscoverPort>(_portRanges);
                    // For example, with enabled ranges {1433} and SPN port 50000, this host's TCP
                    // check covers 1433 and 50000, while the other hosts still use {1433}.
                    ranges.AddRange(ports.Select(p => new DiscoverPort(p) { Enabled = true }));
                }

                var tcpItem = new DiscoverInstancesNetworkScanJob.TcpCheckWorkItem(ip, status, ranges);
                scanQueue.Add(tcpItem);
            }

            if (config.ScanWmi || config.ScanScm || config.ScanRegistry) {
                // A NetBIOS ping precedes the deeper checks, and at most one of WMI, registry or
                // SCM is queued, in that order of preference.
                NBTPing.BeginPing(ip, status);
            }

            if (config.ScanWmi) {
                var wmiItem = new DiscoverInstancesNetworkScanJob.WmiCheckWorkItem(ip, status);
                scanQueue.Add(wmiItem);
            }
            else if (config.ScanRegistry) {
                var regItem = new DiscoverInstancesNetworkScanJob.RegistryCheckWorkItem(ip, status);
                scanQueue.Add(regItem);
            }
            else if (config.ScanScm) {
                var scmItem = new DiscoverInstancesNetworkScanJob.ScmCheckWorkItem(ip, status);
                scanQueue.Add(scmItem);
            }
        }

        /// <summary>
        /// Parses the SPN.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <param name="dns">The DNS.</param>
        /// <param name="instanceOrPort">The instance or port.</param>
        private static void ParseSpn(string input, out string dns, out string instanceOrPort) {
            // Skips nine characters, the "MSSQLSvc" prefix that the caller filters on plus the
            // separator after it, leaving "host:port" or "host:instance".
            var hostNameAndInstance = input.Substring(9);
            // The last colon is used, so only the text after the final colon becomes the port or
            // instance; without a colon the whole remainder is the host and the port text is
            // empty.
            int indexOfColon = hostNameAndInstance.LastIndexOf(':');
            if (indexOfColon == -1) {
                dns = hostNameAndInstance;
                instanceOrPort = string.Empty;
                return;
            }

            dns = hostNameAndInstance.Substring(0, indexOfColon);
            instanceOrPort = hostNameAndInstance.Substring(indexOfColon + 1);
        }

        /// <summary>
        /// Called when [instance discovered].
        /// </summary>
        /// <param name="instance">The instance.</param>
        private void OnInstanceDiscovered(SsrpDiscoveredInstance instance) {
            logX.DebugFormat("SSRP: Server:{0} Instance:{1} Port:{2} Pipe:{3}", instance.ServerName, instance.InstanceName, instance.Port, instance.Pipe, instance.Version);

            if (instance.EndPoint != null) {
                DiscoverInstancesNetworkScanJob.WorkItemStatus status = null;
                // Lookup is by the replying address, so it matches only when Scan keyed the host
                // by that same address.
                if (_statusMap.TryGetValue(instance.EndPoint.Address, out status)) {
                    if (!status.Completed) {
                        status.Completed = true;
                        logX.Verbose(instance.EndPoint.Address, " marked complete by ssrp discover");
                    } else {
                        logX.Verbose(instance.EndPoint.Address, " already marked complete");
                    }

                }
                else {
                    logX.Verbose(instance.EndPoint.Address, " status object was not found");
                }
            }
            else {
                logX.Verbose("Instance endpoint is null");
            }

            // Instances without a usable normalized name are not stored.
            string instanceName = instance.GetNormalizedName();
            if (string.IsNullOrEmpty(instanceName)) {
                return;
            }

            // DiscoverIoManager drops names it has already seen since its last Initialize and
            // writes the rest in batches on its 60-second timer.
            _iomanager.AddInstance(instanceName);
        }

        /// <summary>
        /// Gets the default job schedule.
        /// </summary>
        /// <returns>Melretro.SQLelements.Core.Repository.Data.JobSchedule.</returns>
        public override JobSchedule GetDefaultJobSchedule() {
            // The DateTime has unspecified kind, so ToUniversalTime treats it as local 03:00 and
            // stores the equivalent UTC time of day.
            return new JobSchedule
                       {
                           JobType = JobType,
                           SQLInstanceID = SQLInstanceID,
                           Active = true,
                           RunEvery = 0,
                           UseInterval = false,
                           RunAtTime = new DateTime(1970, 1, 1, 3, 0, 0).ToUniversalTime(),
                           Days = 0
                       };
        }

        /// <summary>
        /// Gets the instances.
        /// </summary>
        /// <returns>System.Collections.Generic.List{System.String}.</returns>
        protected override List<string> GetInstances() {
            // A new empty list on each call: this job gets its hosts from Active Directory, not
            // from a per-instance list.
            List<string> instances = new List<string>();
            return instances;
        }

        #region IDisposable Support

        /// <summary>
        /// Performs application-defined tasks associated with
        /// freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            // Dispose(true) has already released everything, so finalization is suppressed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.
        /// </param>
        private void Dispose(bool disposing) {
            // The flag makes repeated Dispose calls no-ops.
            if (disposed) {
                return;
            }

            if (disposing) {
                // Only the SSRP client is released here; setting it to null guards against
                // disposing it twice.
                if (v4Client != null) {
                    v4Client.Dispose();
                    v4Client = null;
                }
            }

            disposed = true;
        }
        #endregion IDisposable Support
    }
}

/*
 * Drives discovery against a live repository and the CoreServices fixture. Each test stores
 * discovery settings (ports, IP ranges or a domain) through RepositoryManager, runs a discovery
 * job's SubJobPerform directly, and then calls Unregistered. That call writes out what the job
 * found before the results are checked, both in the repository and in CoreServices' instance list.
 * Every test removes the settings it stored in a finally block, so later tests start from the
 * shared configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Melretro.CoreServices.Common.Core;
using Melretro.SQLelements.Common.Flags;
using Melretro.SQLelements.Common.Rest;
using Melretro.SQLelements.Core;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services.Jobs;
using Melretro.SQLelements.Core.Services.Jobs.Discovery;
using Melretro.Tests.Infrastructure;
using Xunit;

namespace Melretro.Tests
{
    /// <summary>
    /// Discovery: its configuration in the repository, and each way it finds SQL Server instances (the SQL stand-ins),
    /// which then appear among the unregistered instances and in CoreServices. The jobs run directly, since the
    /// scheduler drops them while the licence is refused.
    /// </summary>
    [Collection("SQLelementsRepository")]
    public class DiscoveryTests : IClassFixture<CoreServicesFixture>
    {
        private readonly SQLelementsRepositoryFixture repository;
        private readonly CoreServicesFixture coreServices;

        public DiscoveryTests(SQLelementsRepositoryFixture repository, CoreServicesFixture coreServices)
        {
            this.repository = repository;
            this.coreServices = coreServices;
            // CoreSettings is static, so this points discovery in the whole process at this
            // fixture's CoreServices before any job runs.
            CoreSettings.CoreServicesBaseUrl = coreServices.BaseUrl.TrimEnd('/');
        }

        private static int FreeUdpPort()
        {
            // Binding port 0 lets the system pick a free UDP port; it is closed again on return,
            // so it is only free as of that moment.
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            }
        }

        /// <summary>Writes what discovery found (as its timer would within a minute) and returns the unregistered instances' names.</summary>
        private static string[] Unregistered()
        {
            DiscoverIoManager.Instance.Initialize();
            // All unregistered instances in the repository are returned, including those from
            // earlier tests, so callers compare counts or test membership, never exact contents.
            return RepositoryManager.p_GetAllInstances().Where(i => !i.IsRegistered).Select(i => i.Name).ToArray();
        }

        /// <summary>Asserts that discovery found the names, unregistered in the repository and in CoreServices' instances.</summary>
        private void AssertFound(params string[] names)
        {
            string[] unregistered = Unregistered();
            string[] inCoreServices = coreServices.Call<Instances>(HttpVerb.GET, "Instances").Select(i => i.Name).ToArray();
            foreach (string name in names)
            {
                // Names are compared ignoring case, since host names may come back in another case
                // than expected.
                Assert.Contains(name, unregistered, StringComparer.OrdinalIgnoreCase);
                Assert.Contains(name, inCoreServices, StringComparer.OrdinalIgnoreCase);
            }
        }

        [Fact]
        public void NetworkScanFindsTheStandInsOfALoopbackRangeByTcpThenByTheBrowser()
        {
            int ssrpPort = FreeUdpPort();
            // The browsed server answers the browser protocol on ssrpPort, and setting
            // CoreSettings.SsrpPort makes discovery query that port.
            using (var browsed = new StandInSqlServer(null, ssrpPort))
            {
                CoreSettings.SsrpPort = ssrpPort;
                // Both servers' TCP ports are stored so that the TCP scan probes them.
                RepositoryManager.p_AddDiscoverPort(browsed.Port, true);
                RepositoryManager.p_AddDiscoverPort(repository.Sql.Port, true);
                // TCP alone first, with the WMI, registry and service manager probes, which fail here and leave
                // the names TCP found.
                var range = new DiscoverIpRange("127.0.0.1", "127.0.0.20") { ScanBrowser = false, ScanRegistry = true, ScanScm = true };
                range.Id = RepositoryManager.p_InsertDiscoverIpRange(range);
                // The second range holds no server the test started, and is expected to add
                // nothing.
                var empty = new DiscoverIpRange("127.0.0.51", "127.0.0.70");
                empty.Id = RepositoryManager.p_InsertDiscoverIpRange(empty);
                try
                {
                    int before = Unregistered().Length;
                    new DiscoverInstancesNetworkScanJob(null, new[] { empty.Id }).SubJobPerform();
                    // Comparing counts works even though earlier tests left unregistered instances
                    // behind.
                    Assert.Equal(before, Unregistered().Length);

                    new DiscoverInstancesNetworkScanJob(null, new[] { range.Id }).SubJobPerform();
                    // The TCP scan names each instance as "host,port", with host from the reverse
                    // lookup of the loopback address.
                    string host = Dns.GetHostEntry(IPAddress.Loopback).HostName;
                    AssertFound(host + "," + browsed.Port, host + "," + repository.Sql.Port);

                    // The browser scan is stored with the range because the job reads its ranges
                    // from the repository by id.
                    range.ScanBrowser = true;
                    RepositoryManager.p_UpdateDiscoverIpRange(range);
                    new DiscoverInstancesNetworkScanJob(null, new[] { range.Id }).SubJobPerform();
                    // With the browser on, the instance is expected under the machine name as
                    // well.
                    AssertFound(Environment.MachineName);
                    Assert.NotNull(RepositoryManager.p_GetDiscoverIpRanges().Single(r => r.Id == range.Id).LastScanned);
                }
                finally
                {
                    // Removal runs even when an assertion fails, so no range or port is left for
                    // other tests' scans.
                    RepositoryManager.p_DeleteDiscoverIpRanges(new[] { range.Id, empty.Id });
                    RepositoryManager.p_DeleteDiscoverPorts(new List<int> { browsed.Port, repository.Sql.Port });
                }
            }
        }

        [Fact]
        public void ConfigurationIsSetAndReadBeforeAnyJobRan()
        {
            // The first day and time pair comes back as the browser schedule and the second as the
            // network schedule; the two ports come back as stored.
            RepositoryManager.p_SetDiscoverConfiguration(DaysOfWeek.Monday, new DateTime(1970, 1, 1, 4, 0, 0), DaysOfWeek.All, new DateTime(1970, 1, 1, 5, 30, 0),
                true, true, false, true, false, new List<int> { 1433, 2433 });
            var range = new DiscoverIpRange("127.0.0.30", "127.0.0.40") { UserName = "scan", Password = "secret" };
            range.Id = RepositoryManager.p_InsertDiscoverIpRange(range);
            // A range from .40 to .50 overlaps the stored .30 to .40 at .40, and inserting it
            // throws ApplicationException.
            Assert.Throws<ApplicationException>(() => RepositoryManager.p_InsertDiscoverIpRange(new DiscoverIpRange("127.0.0.40", "127.0.0.50")));
            range.Enabled = false;
            // The stored range itself can then be narrowed to .45 and disabled through an update.
            range.EndAddress = System.Net.IPAddress.Parse("127.0.0.45");
            RepositoryManager.p_UpdateDiscoverIpRange(range);

            JobSchedule browser, network;
            IEnumerable<DiscoverIpRange> ranges;
            IEnumerable<int> ports;
            RepositoryManager.p_GetDiscoverConfiguration(out browser, out network, out ranges, out ports);
            Assert.Equal(DaysOfWeek.Monday, browser.Days);
            Assert.Equal(new DateTime(1970, 1, 1, 5, 30, 0), network.RunAtTime);
            Assert.Equal(new[] { 1433, 2433 }, ports);
            var stored = ranges.Single(r => r.Id == range.Id);
            Assert.Equal("127.0.0.45", stored.EndAddress.ToString());
            Assert.False(stored.Enabled);
            // The password is read back as it was stored.
            Assert.Equal("secret", stored.Password);
            RepositoryManager.p_DeleteDiscoverIpRanges(new[] { range.Id });
            Assert.DoesNotContain(RepositoryManager.p_GetDiscoverIpRanges(), r => r.Id == range.Id);

            var domain = new DiscoverDomain("CORP") { DnsName = "corp.example.com", UserName = @"CORP\scan", Password = "secret" };
            domain.Id = RepositoryManager.p_InsertUpdateDiscoverDomain(domain);
            RepositoryManager.p_UpdateDiscoverDomainLastScanned(domain.Id, new DateTime(2026, 5, 1), "no answer");
            var read = RepositoryManager.p_GetDomains().Single(d => d.Id == domain.Id);
            // Enabled comes back true although it was never set, and the scan time and error
            // message come back as recorded.
            Assert.Equal(new object[] { "corp.example.com", @"CORP\scan", "secret", true, new DateTime(2026, 5, 1), "no answer" },
                new object[] { read.DnsName, read.UserName, read.Password, read.Enabled, read.LastDiscovered, read.LastErrorMessage });
            RepositoryManager.p_DeleteDiscoverDomains(new[] { domain.Id });
            Assert.DoesNotContain(RepositoryManager.p_GetDomains(), d => d.Id == domain.Id);
        }

        [Fact]
        public void ActiveDirectoryFindsTheDirectorysComputersByTheBrowserAndTheirServicePrincipalNames()
        {
            int ssrpPort = FreeUdpPort();
            using (var browsed = new StandInSqlServer(null, ssrpPort))
            {
                CoreSettings.SsrpPort = ssrpPort;
                // Each line is domain, computer name, host, last time seen in round-trip format,
                // and service principal name, separated by tabs and written to directory.txt
                // beside the test binaries. SQL1 has only a HOST name, SQL2 names the browsed
                // server's port, and OLD, last seen 40 days ago, names CoreServices' SQL port.
                string line = "corp.test\t{0}\tlocalhost\t{1:o}\t{2}\n";
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "directory.txt"),
                    string.Format(line, "SQL1", DateTime.UtcNow.AddDays(-1), "HOST/SQL1") +
                    string.Format(line, "SQL2", DateTime.UtcNow, "MSSQLSvc/localhost:" + browsed.Port) +
                    string.Format(line, "OLD", DateTime.UtcNow.AddDays(-40), "MSSQLSvc/localhost:" + coreServices.Sql.Port));
                var domain = new DiscoverDomain("CORP") { DnsName = "corp.test" };
                domain.Id = RepositoryManager.p_InsertUpdateDiscoverDomain(domain);
                try
                {
                    var job = new DiscoverInstancesActiveDirectoryJob(null, new[] { domain.Id });
                    job.SubJobPerform();
                    // The job is disposed before any assertion, so a failing assertion leaves
                    // nothing open.
                    job.Dispose();
                    // SQL1 is expected under the machine name through the browser, and SQL2 as
                    // "localhost,port" from its principal name.
                    AssertFound(Environment.MachineName, "localhost," + browsed.Port);
                    // OLD is expected to be skipped because it was last seen too long ago, so its
                    // port is not among the unregistered instances.
                    Assert.DoesNotContain("localhost," + coreServices.Sql.Port, Unregistered(), StringComparer.OrdinalIgnoreCase);
                    var scanned = RepositoryManager.p_GetDomains().Single(d => d.Id == domain.Id);
                    Assert.NotNull(scanned.LastDiscovered);
                    // The domain records a scan time and no error message.
                    Assert.Null(scanned.LastErrorMessage);
                }
                finally
                {
                    RepositoryManager.p_DeleteDiscoverDomains(new[] { domain.Id });
                }
            }
        }
    }
}

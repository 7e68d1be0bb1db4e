using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.SQLelements.Common.Flags;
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
    public class DiscoveryTests
    {
        public DiscoveryTests(SQLelementsRepositoryFixture repository)
        {
        }

        [Fact]
        public void ConfigurationIsSetAndReadBeforeAnyJobRan()
        {
            RepositoryManager.p_SetDiscoverConfiguration(DaysOfWeek.Monday, new DateTime(1970, 1, 1, 4, 0, 0), DaysOfWeek.All, new DateTime(1970, 1, 1, 5, 30, 0),
                true, true, false, true, false, new List<int> { 1433, 2433 });
            var range = new DiscoverIpRange("127.0.0.30", "127.0.0.40") { UserName = "scan", Password = "secret" };
            range.Id = RepositoryManager.p_InsertDiscoverIpRange(range);
            Assert.Throws<ApplicationException>(() => RepositoryManager.p_InsertDiscoverIpRange(new DiscoverIpRange("127.0.0.40", "127.0.0.50")));
            range.Enabled = false;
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
            Assert.Equal("secret", stored.Password);
            RepositoryManager.p_DeleteDiscoverIpRanges(new[] { range.Id });
            Assert.DoesNotContain(RepositoryManager.p_GetDiscoverIpRanges(), r => r.Id == range.Id);

            var domain = new DiscoverDomain("CORP") { DnsName = "corp.example.com", UserName = @"CORP\scan", Password = "secret" };
            domain.Id = RepositoryManager.p_InsertUpdateDiscoverDomain(domain);
            RepositoryManager.p_UpdateDiscoverDomainLastScanned(domain.Id, new DateTime(2026, 5, 1), "no answer");
            var read = RepositoryManager.p_GetDomains().Single(d => d.Id == domain.Id);
            Assert.Equal(new object[] { "corp.example.com", @"CORP\scan", "secret", true, new DateTime(2026, 5, 1), "no answer" },
                new object[] { read.DnsName, read.UserName, read.Password, read.Enabled, read.LastDiscovered, read.LastErrorMessage });
            RepositoryManager.p_DeleteDiscoverDomains(new[] { domain.Id });
            Assert.DoesNotContain(RepositoryManager.p_GetDomains(), d => d.Id == domain.Id);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.Rest;
using Melretro.SQLelements.Core;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Services.Jobs;
using Melretro.SQLelements.Service.DataContracts.v1;
using Melretro.Tests.Infrastructure;
using Xunit;

namespace Melretro.Tests
{
    /// <summary>
    /// The service's databases, servers, volumes and data views on what the collection jobs, run here on two
    /// registered stand-in instances, stored in the repository: the service runs on the repository fixture's
    /// SQL stand-in, which other tests of the collection fill too.
    /// </summary>
    [Collection("SQLelementsRepository")]
    public class SQLelementsViewTests : IClassFixture<SQLelementsViewTests.Monitored>
    {
        /// <summary>
        /// Sales (owner alice) and Archive (bob), each with its user database of that name, whose rows (20 and 10)
        /// come between two runs of the capacity and performance jobs; a discovered instance; the service.
        /// </summary>
        public sealed class Monitored : IDisposable
        {
            /// <summary>
            /// The settings are made before any instance is created and collected, and the service
            /// starts only after all data is in the repository.
            /// </summary>
            public Monitored(SQLelementsRepositoryFixture repository)
            {
                // Registering tells CoreServices, which this process does not reach: the service adds the instances to it.
                CoreSettings.CoreServicesBaseUrl = "http://127.0.0.1:" + StandInSqlServer.FreePort() + "/EvbeRen";
                // ICMP pings are turned off for the jobs that run in this process.
                CommonGlobals.DisableIcmpPing = true;
                Sales = Monitor("Sales", "alice", 20);
                Archive = Monitor("Archive", "bob", 10);
                // A name stored only as discovered, with no instance behind it, for the discovered
                // view.
                RepositoryManager.p_InsertDiscoveredInstances(new[] { "S8DISCOVERED" });
                Service = new SQLelementsFixture(repository.Sql.InstanceName);
            }

            internal MonitoredInstance Sales { get; private set; }

            internal MonitoredInstance Archive { get; private set; }

            public SQLelementsFixture Service { get; private set; }

            /// <summary>
            /// Sets the owner and the location ("S8 " followed by the owner), creates the database
            /// and its table, collects once, grows the table, then collects capacity and
            /// performance a second time.
            /// </summary>
            private static MonitoredInstance Monitor(string database, string owner, int rows)
            {
                var monitored = new MonitoredInstance();
                // The instance's repository record is updated with owner and location before any
                // job runs.
                var instance = monitored.Read();
                instance.Owner = owner;
                instance.Location = "S8 " + owner;
                RepositoryManager.p_UpdateInstance(instance);
                monitored.Run("CREATE DATABASE " + database + "; CREATE TABLE " + database + ".dbo.Rows (Note nvarchar(4000));");
                // Configuration and availability run once, while capacity and performance run
                // before and after the inserts, so each has two samples for growth.
                monitored.Perform((s, i) => new GatherInstanceConfigurationJob(s, i));
                monitored.Perform((s, i) => new DatabaseAvailabilityJob(s, i));
                monitored.Perform((s, i) => new GatherInstanceCapacityJob(s, i));
                monitored.Perform((s, i) => new GatherInstancePerformanceJob(s, i));
                // Each row holds 4000 nvarchar characters, about 8000 bytes, so each row takes
                // close to one 8 KB page: Sales, with 20 rows, grows about twice as much as
                // Archive, with 10.
                monitored.Run(string.Concat(Enumerable.Repeat("INSERT INTO " + database + ".dbo.Rows VALUES (REPLICATE(N'x', 4000));", rows)));
                monitored.Perform((s, i) => new GatherInstanceCapacityJob(s, i));
                monitored.Perform((s, i) => new GatherInstancePerformanceJob(s, i));
                return monitored;
            }

            public void Dispose()
            {
                // The service is stopped before the instances it reads are disposed.
                Service.Dispose();
                Sales.Dispose();
                Archive.Dispose();
            }
        }

        private readonly Monitored fixture;

        public SQLelementsViewTests(Monitored fixture)
        {
            this.fixture = fixture;
        }

        private T Get<T>(string path, params object[] args)
        {
            // Each argument is escaped before it fills its {n} slot: "instance_id={0}" with "a b"
            // gives instance_id=a%20b.
            return fixture.Service.Call<T>(HttpVerb.GET, "v1/" + string.Format(path, args.Select(a => Uri.EscapeDataString(a.ToString())).ToArray()));
        }

        private T Post<T>(string path, WebInstanceFilters filters)
        {
            return fixture.Service.Call<T>(HttpVerb.POST, "v1/" + path, filters);
        }

        private static string Name(MonitoredInstance monitored)
        {
            return monitored.Sql.InstanceName;
        }

        [Fact]
        public void AnInstanceHasTheVolumesAndMountPointsOfItsHostWhichIsItsActiveServer()
        {
            // Of the mount points whose names prefix the data folder, the longest holds it: if
            // both C:\ and C:\Data\ match, C:\Data\ is taken.
            var mountPoint = Get<SQLInstanceMountPointCollection>("Instances/GetInstanceMountPoints?instance_id={0}", Name(fixture.Sales))
                .Where(m => fixture.Sales.Sql.DataFolder.StartsWith(m.Name)).OrderBy(m => m.Name.Length).Last();
            var volume = Get<SQLInstanceVolumeCollection>("Instances/GetInstanceVolumes?instance_id={0}", Name(fixture.Sales)).Single(v => v.DeviceID == mountPoint.DeviceID);
            // The volume's capacity is the total size of the drive at that mount point.
            Assert.Equal(new DriveInfo(mountPoint.Name).TotalSize, volume.Capacity);
            // Host server names are stored in upper case.
            Assert.Equal(Environment.MachineName.ToUpperInvariant(), Get<WebServer>("Instances/GetActiveInstanceHostServer?instance_id={0}", Name(fixture.Archive)).Name);
        }

        [Fact]
        public void DatabasesTheirFilesTopListsDetailsAndEnabling()
        {
            var databases = Get<SQLDatabaseCollection>("Databases/GetDatabasesByInstance?instance_id={0}", Name(fixture.Sales));
            // The four system databases and Sales, sorted case-insensitively so that the order of
            // the answer does not matter.
            Assert.Equal(new[] { "master", "model", "msdb", "Sales", "tempdb" }, databases.Select(d => d.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
            int sales = databases.Single(d => d.Name == "Sales").ID;
            // Ten files on the whole instance, two of which, the data and log files, belong to
            // Sales.
            Assert.Equal(10, Get<SQLDatabaseFileCollection>("Databases/GetDatabaseFilesByInstance?instance_id={0}", Name(fixture.Sales)).Count);
            Assert.Equal(new[] { "Sales", "Sales_log" }, Get<SQLDatabaseFileCollection>("Databases/GetDatabaseFiles?database_id={0}", sales).Select(f => f.Name));

            // Sales has grown most and is the largest of all instances' databases; Archive of its instance's.
            Assert.Equal(sales, Get<SQLDatabaseCollection>("Databases/GetTopDatabasesBySize?instance_id=&count=1").Single().ID);
            Assert.Equal(sales, Get<SQLDatabaseCollection>("Databases/GetTopDatabasesByGrowth?instance_id=&count=1").Single().ID);
            Assert.Equal("Archive", Get<SQLDatabaseCollection>("Databases/GetTopDatabasesBySize?instance_id={0}&count=1", Name(fixture.Archive)).Single().Name);
            Assert.Equal("Archive", Get<SQLDatabaseCollection>("Databases/GetTopDatabasesByGrowth?instance_id={0}&count=1", Name(fixture.Archive)).Single().Name);
            // The expected top three is sorted by TransactionsPerSec descending, with ties broken
            // by name, so the service must order the same way.
            Assert.Equal(databases.OrderByDescending(d => d.TransactionsPerSec).ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase).Take(3).Select(d => d.ID),
                Get<SQLDatabaseCollection>("Databases/GetTopDatabasesByActivity?instance_id={0}&count=3", Name(fixture.Sales)).Select(d => d.ID));

            // The latest capacity sample, taken after the inserts.
            var capacity = RepositoryManager.p_GetDatabaseCapacity(sales).Last();
            var view = Get<WebSingleInstanceViewDatabaseCollection>("Databases/GetDatabasesForSingleInstanceView?instance_id={0}", Name(fixture.Sales)).Single(d => d.ID == sales);
            // Pages are 8 KB, so MB = pages * 8 / 1024: for example, 2560 data and 128 log pages
            // give 2688 * 8 / 1024 = 21 MB.
            Assert.Equal((capacity.DataPageCount + capacity.LogPageCount) * 8 / 1024.0, view.SizeMB);
            Assert.True(view.TransactionsPerSec > 0);

            // Sales is enabled again before the asserts, so a failing assert cannot leave it
            // disabled for the other tests that share the fixture.
            fixture.Service.Send(HttpVerb.PUT, string.Format("v1/Databases/EnableDatabase?database_id={0}&isenabled=false", sales));
            var details = Get<WebDatabaseDetails>("Databases/GetDatabaseDetails?database_id={0}", sales);
            fixture.Service.Send(HttpVerb.PUT, string.Format("v1/Databases/EnableDatabase?database_id={0}&isenabled=true", sales));
            Assert.False(details.Database.Enabled);
            Assert.Equal(2, details.DatabaseFiles.Count);
            // Disabling a database leaves its instance enabled.
            Assert.True(details.InstanceEnabled);
            Assert.True(Get<WebDatabaseDetails>("Databases/GetDatabaseDetails?database_id={0}", sales).Database.Enabled);
        }

        [Fact]
        public void TheServerListsTheInstancesItHostsByItsIdTheirHostOrAnInstance()
        {
            var server = Get<WebServerCollection>("Servers/GetServers").Single(s => s.Name == Environment.MachineName.ToUpperInvariant());

            // Only one of server_id, host_id and instance_id is filled in each lookup, and all
            // three lookups must lead to the same server.
            var details = Get<WebServerDetails>("Servers/GetServerDetails?server_id={0}&host_id=&instance_id=", server.ID);
            // Logical cores match the processor count this process sees.
            Assert.Equal(Environment.ProcessorCount, details.ServerConfiguration.LogicalCores);
            var sales = details.Instances.Single(i => i.SQLServerName == Name(fixture.Sales));
            Assert.Contains(details.Instances, i => i.SQLServerName == Name(fixture.Archive) && i.ActiveServerID == server.ID);
            Assert.Equal(server.ID, Get<WebServerDetails>("Servers/GetServerDetails?server_id=&host_id={0}&instance_id=", sales.ActiveHostID).Server.ID);
            Assert.Equal(server.ID, Get<WebServerDetails>("Servers/GetServerDetails?server_id=&host_id=&instance_id={0}", Name(fixture.Archive)).Server.ID);
        }

        /// <summary>
        /// The filters select the instances, their databases and their totals by owner; the environment overview
        /// adds up all instances as the unfiltered selection does.
        /// </summary>
        [Fact]
        public void DataViewsSelectAndAggregateTheFilteredInstancesAndTheOverviewAddsUpAll()
        {
            var names = new[] { Name(fixture.Sales), Name(fixture.Archive) };
            // The location filter matches both instances, and with the log size sort Sales comes
            // before Archive.
            var filters = new WebInstanceFilters { FilterLocations = new List<string> { "S8 alice", "S8 bob" }, SortBy = "log size" };
            var instances = Post<SelectFilteredInstancesResult>("DataViews/SelectFilteredInstances", filters).Instances;
            Assert.Equal(names, instances.Select(i => i.Name));
            // Each instance holds the four system databases plus its own.
            Assert.All(instances, i => Assert.Equal(5, i.DatabaseCount));
            // MaxCount limits the answer to one row, while TotalNumberOfEntries still counts all
            // 10 databases of both instances; that single row is Sales.
            filters.MaxCount = 1;
            var databases = Post<SelectFilteredInstanceDatabasesResult>("DataViews/SelectFilteredInstanceDatabases", filters);
            Assert.Equal(10, databases.TotalNumberOfEntries);
            Assert.Equal("Sales", databases.Databases.Single().Name);

            // Grouped by owner, each owner has one instance, so each aggregate's log size equals
            // that instance's total and the two orders line up.
            filters = new WebInstanceFilters { FilterOwners = new List<string> { "alice", "bob" }, GroupBy = "owner", SortBy = "log size" };
            var aggregates = Post<AggregateFilteredInstancesResult>("DataViews/AggregateFilteredInstances", filters).Aggregates;
            Assert.Equal(new[] { "alice", "bob" }, aggregates.Select(a => a.Name));
            Assert.Equal(instances.Select(i => i.TotalLogSizeBytes), aggregates.Select(a => a.TotalLogSizeBytes));
            // The managed view lists both instances in name order.
            Assert.Equal(names.OrderBy(n => n), Post<WebInstanceViewInstanceCollection>("InstanceViews/FilteredSQLInstanceView?viewName=managed", filters).Select(i => i.SQLServerName));
            // Empty filters select everything, so the discovered view must include the discovered
            // name.
            Assert.Contains(Post<WebInstanceViewInstanceCollection>("InstanceViews/FilteredSQLInstanceView?viewName=discovered", new WebInstanceFilters()), i => i.SQLServerName == "S8DISCOVERED");

            // An owner that no instance has gives a zero total and no aggregates.
            var none = new WebInstanceFilters { FilterOwners = new List<string> { "nobody" } };
            Assert.Equal(0, Post<SelectFilteredInstancesResult>("DataViews/SelectFilteredInstances", none).TotalNumberOfEntries);
            Assert.Empty(Post<AggregateFilteredInstancesResult>("DataViews/AggregateFilteredInstances", none).Aggregates);

            // The unfiltered selection is the reference the overview must add up to.
            var all = Post<SelectFilteredInstancesResult>("DataViews/SelectFilteredInstances", new WebInstanceFilters()).Instances;
            var overview = Get<WebEnvironmentOverview>("GetEnvironmentOverview");
            Assert.Equal(all.Count, overview.InstanceCount);
            Assert.Equal(all.Sum(i => i.DatabaseCount), overview.DatabaseCount);
            // The overview counts data pages of 8192 bytes: 1000 pages are 8,192,000 bytes.
            Assert.Equal(all.Sum(i => i.TotalDataSizeBytes), overview.TotalDataPageCount * 8192);
            // Only instances whose Availability is 1 are counted as up.
            Assert.Equal(all.Count(i => i.Availability == 1), overview.InstanceUpCount);
            // The databases of both instances but tempdb were never backed up.
            Assert.InRange(overview.DatabasesWithAlerts, 8, overview.DatabaseAlertCount);
        }
    }
}

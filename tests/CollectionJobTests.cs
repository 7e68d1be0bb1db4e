/*
 * Runs the scheduler's collection jobs against a SQL Server that MonitoredInstance sets up, then
 * reads back what each job stored through RepositoryManager procedures and the instance's
 * recommendations. The constructor changes static settings before any job runs: CoreServices is
 * pointed at a free local port and ICMP pings are turned off. Job order matters. Wherever a later
 * job reads databases, files or volumes, the test runs the configuration job first. The
 * performance test needs two samples before it can compute a rate, and the grooming test needs two
 * availability rows so that it can age one.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Core;
using Melretro.SQLelements.Core.Alerts;
using Melretro.SQLelements.Core.Enums;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services;
using Melretro.SQLelements.Core.Services.Collectors.SQL;
using Melretro.SQLelements.Core.Services.Jobs;
using Melretro.Tests.Infrastructure;
using Xunit;
using CoreSqlServerHelper = Melretro.CoreServices.Repository.Helpers.SqlServerHelper;
using CoreConnectionInfo = Melretro.CoreServices.Repository.SqlServer.SqlServerConnectionInfo;

namespace Melretro.Tests
{
    /// <summary>
    /// The scheduler's collection jobs, each run directly on a stand-in instance registered in the repository
    /// (the licence stays refused, so the scheduler queues none), and what they store read back through the
    /// RepositoryManager procedures the REST service reads.
    /// </summary>
    [Collection("SQLelementsRepository")]
    public class CollectionJobTests
    {
        /// <summary>
        /// Shared through the "SQLelementsRepository" collection, so xUnit runs these tests one
        /// after another; the static CoreSettings changes in the constructor are not raced by other
        /// tests in that collection.
        /// </summary>
        private readonly SQLelementsRepositoryFixture repository;

        public CollectionJobTests(SQLelementsRepositoryFixture repository)
        {
            this.repository = repository;
            // Registering tells CoreServices, which does not run here; a down instance is not pinged.
            CoreSettings.CoreServicesBaseUrl = "http://127.0.0.1:" + StandInSqlServer.FreePort() + "/EvbeRen";
            CommonGlobals.DisableIcmpPing = true;
            // Kept at 1 so that the availability check on the stopped instance in the first test
            // gives up early.
            CoreSettings.AvailabilityCheckConnectTimeout = 1;
        }

        /// <summary>
        /// Reads the instance's recommendations and keeps the metric of each, in the order the
        /// procedure returns them. A null database keeps all rows; otherwise only rows whose
        /// DatabaseName matches are kept. The array-equality assertion on InstanceDown relies on
        /// that exact order and content.
        /// </summary>
        private static AlertMetrics[] Recommendations(int instanceId, string database = null)
        {
            return RepositoryManager.p_GetInstanceRecommendations(instanceId, false)
                .Where(a => database == null || a.DatabaseName == database).Select(a => a.Metric).ToArray();
        }

        [Fact]
        public void AvailabilityJobStoresTheResponseTimeAndWhyAStoppedInstanceIsDown()
        {
            using (var monitored = new MonitoredInstance())
            {
                monitored.Perform((s, i) => new InstanceAvailabilityJob(s, i));
                var up = monitored.Read();
                Assert.Equal((int)InstanceAvailability.Connected, up.Availability);
                // The single history row must carry the same response time as the instance row, so
                // the job writes both from one reading.
                Assert.Equal(up.ResponseTime, RepositoryManager.p_GetInstanceAvailabilityHistory(up.ID).Single().ResponseTime);

                monitored.Sql.Stop();
                // Empties the client connection pools so that the next job has to open a new
                // connection to the stopped server and fails, instead of reusing a pooled one.
                SqlConnection.ClearAllPools();
                monitored.Perform((s, i) => new InstanceAvailabilityJob(s, i));
                var down = monitored.Read();
                Assert.Equal((int)InstanceAvailability.ConnectionFailed, down.Availability);
                // The hex literal is larger than int.MaxValue, so unchecked casts it to the
                // negative int that the stored code is compared with.
                Assert.Equal(unchecked((int)0x80131904), down.AvailabilityCode);
                // A down instance must yield exactly one recommendation, InstanceDown, with
                // nothing else left over from the first run.
                Assert.Equal(new[] { AlertMetrics.InstanceDown }, Recommendations(down.ID));
            }
        }

        [Fact]
        public void VersionJobStoresTheVersionAndAnUnsupportedVersionIsNotCollected()
        {
            using (var monitored = new MonitoredInstance())
            {
                monitored.Perform((s, i) => new GatherInstanceVersionJob(s, i));
                Assert.Equal("13.0.6300.2", monitored.Read().SqlVersion);
                Assert.Equal("Developer Edition (64-bit)", monitored.Read().SqlEdition);
            }

            // A MonitoredInstance that reports the given version string instead of the default one
            // checked above.
            using (var sql2000 = new MonitoredInstance("8.0.2039.0"))
            {
                sql2000.Perform((s, i) => new GatherInstanceVersionJob(s, i));
                sql2000.Perform((s, i) => new InstanceAvailabilityJob(s, i));
                // The configuration job also runs, so the empty database and host lists below show
                // that it stored nothing for an unsupported version.
                sql2000.Perform((s, i) => new GatherInstanceConfigurationJob(s, i));
                var instance = sql2000.Read();
                Assert.Equal("8.0.2039.0", instance.SqlVersion);
                Assert.Equal((int)InstanceAvailability.Unsupported, instance.Availability);
                Assert.Empty(RepositoryManager.p_GetDatabases(instance.ID));
                Assert.Empty(RepositoryManager.p_GetInstanceHosts(instance.ID));
            }
        }

        [Fact]
        public void ConfigurationJobStoresTheInstanceItsServerOptionsDatabasesAndLastChecks()
        {
            using (var monitored = new MonitoredInstance())
            {
                // CHECKDB runs on Sales only, so Sales gets a recent last-check date while master
                // keeps the never-checked value.
                monitored.Run("CREATE DATABASE Sales; DBCC CHECKDB(Sales) WITH NO_INFOMSGS;");
                monitored.Perform((s, i) => new GatherInstanceConfigurationJob(s, i));

                var instance = monitored.Read();
                Assert.Equal(monitored.Sql.Port, instance.Port);
                var host = RepositoryManager.p_GetInstanceHosts(instance.ID).Single();
                // The host row stores this machine's name upper-cased, and the instance's
                // ActiveHostID points at that row.
                Assert.Equal(Environment.MachineName.ToUpperInvariant(), host.Name);
                Assert.Equal(host.ID, instance.ActiveHostID);
                var server = RepositoryManager.p_GetServerConfigurationByInstanceId(instance.ID);
                Assert.Equal(host.ServerID, server.ServerID);
                Assert.False(string.IsNullOrEmpty(server.Os) || string.IsNullOrEmpty(server.CpuName));
                Assert.Equal(Environment.ProcessorCount, server.LogicalCores);
                Assert.True(server.TotalPhysicalMemory > 0);

                var options = RepositoryManager.p_GetInstanceConfigurations(instance.ID);
                Assert.Equal(0, options.Single(o => o.ConfigurationId == (int)InstanceConfigurations.OptimizeAdHocWorkloads).ValueInUse);
                var databases = RepositoryManager.p_GetDatabases(instance.ID);
                // Sorted case-insensitively, so Sales falls between msdb and tempdb whatever order
                // the procedure returns.
                Assert.Equal(new[] { "master", "model", "msdb", "Sales", "tempdb" }, databases.Select(d => d.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
                var sales = databases.Single(d => d.Name == "Sales");
                Assert.Equal(new[] { "Sales", "Sales_log" }, RepositoryManager.p_GetDatabaseFiles(sales.ID).Select(f => f.Name));
                Assert.InRange(sales.LastDbccCheckdb, DateTime.Now.AddMinutes(-1), DateTime.Now);
                // A database never checked is stored with 1900-01-01, and this date is what raises
                // DatabaseCheckDBNever for master.
                Assert.Equal(new DateTime(1900, 1, 1), databases.Single(d => d.Name == "master").LastDbccCheckdb);

                Assert.Contains(AlertMetrics.InstanceOptimizeAdhocEnabled, Recommendations(instance.ID));
                Assert.Contains(AlertMetrics.DatabaseCheckDBNever, Recommendations(instance.ID, "master"));
                Assert.DoesNotContain(AlertMetrics.DatabaseCheckDBNever, Recommendations(instance.ID, "Sales"));
            }
        }

        [Fact]
        public void DatabaseAvailabilityJobStoresAnOfflineDatabaseAndOneThatIsGone()
        {
            using (var monitored = new MonitoredInstance())
            {
                monitored.Run("CREATE DATABASE Archive; CREATE DATABASE Scratch;");
                // The configuration run records Archive and Scratch while both are online.
                // Changing them only afterwards lets the availability job see a known database go
                // offline and another one vanish.
                monitored.Perform((s, i) => new GatherInstanceConfigurationJob(s, i));
                monitored.Run("ALTER DATABASE Archive SET OFFLINE; DROP DATABASE Scratch;");
                monitored.Perform((s, i) => new DatabaseAvailabilityJob(s, i));

                var databases = RepositoryManager.p_GetDatabases(monitored.ID);
                var archive = databases.Single(d => d.Name == "Archive");
                Assert.Equal((int)DatabaseAvailability.Offline, archive.Availability);
                Assert.True(((DatabaseStatus)archive.Status).HasFlag(DatabaseStatus.Offline));
                // The dropped database keeps its row, marked Deleted, rather than being removed
                // from the repository.
                Assert.Equal((int)DatabaseAvailability.Deleted, databases.Single(d => d.Name == "Scratch").Availability);
                Assert.Equal((int)DatabaseAvailability.Online, databases.Single(d => d.Name == "master").Availability);
                Assert.Contains(AlertMetrics.DatabaseState, Recommendations(monitored.ID, "Archive"));
                Assert.DoesNotContain(AlertMetrics.DatabaseState, Recommendations(monitored.ID, "master"));
            }
        }

        [Fact]
        public void CapacityJobStoresDataAndLogSizesAndTheVolumesTheFilesCanGrowOn()
        {
            using (var monitored = new MonitoredInstance())
            {
                // One row of 4000 nvarchar characters makes sure Sales holds data, so its
                // percent-used is at least 1.
                monitored.Run("CREATE DATABASE Sales; CREATE TABLE Sales.dbo.Orders (Id int, Note nvarchar(4000)); INSERT INTO Sales.dbo.Orders VALUES (1, REPLICATE(N'x', 4000));");
                monitored.Perform((s, i) => new GatherInstanceConfigurationJob(s, i));
                monitored.Perform((s, i) => new GatherInstanceCapacityJob(s, i));

                // Rounds the file length up to whole 8192-byte pages; for example, a 20000-byte
                // file gives (20000+8191)/8192 = 3 pages.
                Func<string, long> pages = suffix => (new FileInfo(Path.Combine(monitored.Sql.DataFolder, "Sales.sqlite" + suffix)).Length + 8191) / 8192;
                var sales = RepositoryManager.p_GetDatabases(monitored.ID).Single(d => d.Name == "Sales");
                var capacity = RepositoryManager.p_GetDatabaseCapacity(sales.ID).Single();
                Assert.Equal(pages(""), capacity.DataPageCount);
                Assert.Equal(pages("-wal"), capacity.LogPageCount);
                Assert.InRange(capacity.DataPercentUsed, 1, 100);
                var total = RepositoryManager.p_GetInstanceCapacity(monitored.ID).Single();
                // Four system databases (master, model, msdb, tempdb) plus Sales.
                Assert.Equal(5, total.DatabaseCount);
                // The instance total must equal the sum of each database's stored data pages.
                Assert.Equal(RepositoryManager.p_GetDatabases(monitored.ID).Sum(d => RepositoryManager.p_GetDatabaseCapacity(d.ID).Single().DataPageCount), total.DataPageCount);

                var volumes = RepositoryManager.p_GetVolumes(monitored.ID);
                var mountPoints = RepositoryManager.p_GetMountPoints(monitored.ID);
                // Of the mount points whose name is a prefix of the data folder, the longest one
                // is the mount that holds it; when both a drive root and a folder under it match,
                // the folder wins.
                var folder = mountPoints.Where(m => monitored.Sql.DataFolder.StartsWith(m.Name)).OrderBy(m => m.Name.Length).Last();
                var volume = volumes.Single(v => v.DeviceID == folder.DeviceID);
                Assert.Equal(new DriveInfo(folder.Name).TotalSize, volume.Capacity);
                Assert.InRange(volume.FreeSpace, 1, volume.Capacity);
                Assert.Equal(volume.FreeSpace, RepositoryManager.p_GetVolumeCapacityHistory(volume.ID).Single().FreeSpace);
                // With the volume's free space the files can grow into, no database is getting full.
                Assert.DoesNotContain(AlertMetrics.DatabaseDataGettingFull, Recommendations(monitored.ID));
            }
        }

        [Fact]
        public void PerformanceJobCooksCountersIntoRatesBetweenTwoSamplesOnceWmiCanBeReached()
        {
            using (var monitored = new MonitoredInstance())
            {
                monitored.Run("CREATE DATABASE Sales; CREATE TABLE Sales.dbo.Orders (Id int);");
                monitored.Perform((s, i) => new GatherInstanceConfigurationJob(s, i));
                monitored.Perform((s, i) => new GatherInstanceCapacityJob(s, i));
                // With OLE Automation off, the performance job cannot reach WMI. It then stores no
                // history and instead raises InstanceUnableToMonitorHost.
                monitored.Run("EXEC sp_configure 'Ole Automation Procedures', 0; RECONFIGURE;");
                monitored.Perform((s, i) => new GatherInstancePerformanceJob(s, i));
                Assert.Empty(RepositoryManager.p_GetInstancePerformanceHistory(monitored.ID));
                Assert.Contains(AlertMetrics.InstanceUnableToMonitorHost, Recommendations(monitored.ID));

                monitored.Run("EXEC sp_configure 'Ole Automation Procedures', 1; RECONFIGURE;");
                monitored.Perform((s, i) => new GatherInstancePerformanceJob(s, i));
                var sales = RepositoryManager.p_GetDatabases(monitored.ID).Single(d => d.Name == "Sales");
                // Reads the one raw Sales transactions/sec counter that the last performance run
                // kept. A second matching row, or none, makes Single throw.
                Func<RawPerformanceCounter> raw = () => RepositoryManager.p_GetRawPerformanceData(monitored.ID)
                    .Single(c => c.Metric == PerformanceMetric.DatabaseTransactionsPerSec && c.ObjectID == sales.ID);
                var before = raw();
                // Each insert is its own transaction, so the counter rises by at least five
                // between the two samples.
                for (int i = 0; i < 5; i++)
                {
                    monitored.Run("INSERT INTO Sales.dbo.Orders VALUES (" + i + ")");
                }
                monitored.Perform((s, i) => new GatherInstancePerformanceJob(s, i));
                var after = raw();

                Assert.True(after.Value - before.Value >= 5);
                // The timestamps are Stopwatch ticks; dividing their difference by
                // Stopwatch.Frequency turns it into seconds.
                double seconds = (after.Timestamp - before.Timestamp) / (double)Stopwatch.Frequency;
                // The stored rate is the counter delta per second, rounded away from zero; for
                // example, 7 transactions over 2 seconds is 3.5, stored as 4.
                Assert.Equal((long)Math.Round((after.Value - before.Value) / seconds, MidpointRounding.AwayFromZero),
                    RepositoryManager.p_GetDatabasePerformanceHistory(sales.ID).Last().TransactionsPerSec);
                // Two rows, one for each run with OLE Automation on; the run with it off added
                // none.
                Assert.Equal(2, RepositoryManager.p_GetInstancePerformanceHistory(monitored.ID).Count);
                Assert.InRange(monitored.Read().UserConnections, (short)1, (short)100);
                Assert.DoesNotContain(AlertMetrics.InstanceUnableToMonitorHost, Recommendations(monitored.ID));
                var volumes = RepositoryManager.p_GetVolumes(monitored.ID);
                Assert.NotEmpty(volumes);
                Assert.All(volumes, v => Assert.Equal(2, RepositoryManager.p_GetVolumeIoHistory(v.ID).Count));
                // An adapter's four counters make a full sample, so the next run cooks them against it.
                var counters = RepositoryManager.p_GetRawPerformanceData(monitored.ID);
                Assert.All(RepositoryManager.p_GetNetworkAdaptersByInstance(monitored.ID), a =>
                {
                    Assert.Equal(2, RepositoryManager.p_GetNetworkIoHistory(a.ID).Count);
                    // Each adapter keeps exactly four raw network counters, so a doubled or
                    // missing counter fails here.
                    Assert.Equal(4, counters.Count(c => c.ObjectID == a.ID && c.IsNetworkIoCounter));
                });
            }
        }

        [Fact]
        public void GroomRepositoryJobDropsSamplesOlderThanTheirKeepingTime()
        {
            using (var monitored = new MonitoredInstance())
            {
                monitored.Perform((s, i) => new InstanceAvailabilityJob(s, i));
                monitored.Perform((s, i) => new InstanceAvailabilityJob(s, i));
                // Connects as sa straight to the repository database, so the test can change a
                // stored date that no procedure lets it set.
                var sa = new CoreConnectionInfo(repository.Sql.InstanceName, CoreSettings.RepositoryDatabase, "sa", repository.Sql.SaPassword);
                // Moves only the oldest of the instance's two availability rows 31 days back, so
                // exactly one row falls outside the keeping time.
                CoreSqlServerHelper.ExecuteNonQuery(sa, "UPDATE dbo.instance_availability_history SET availability_date = DATEADD(day, -31, availability_date) " +
                    "WHERE instance_availability_history_id = (SELECT MIN(instance_availability_history_id) FROM dbo.instance_availability_history WHERE instance_id = @id)",
                    new SqlParameter("@id", monitored.ID));

                // Runs the grooming work directly, with no instance, on the scheduler's shared
                // instance.
                new GroomRepositoryJob(Scheduler.Instance, null).SubJobPerform();
                Assert.Single(RepositoryManager.p_GetInstanceAvailabilityHistory(monitored.ID));
            }
        }
    }
}

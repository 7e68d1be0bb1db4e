using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core.Enums;
using Melretro.Tests.Infrastructure;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services.Collectors;
using Melretro.SQLelements.Core.Services.Collectors.SQL;
using Xunit;
using DatabaseAvailability = Melretro.SQLelements.Core.Enums.DatabaseAvailability;

namespace Melretro.Tests
{
    /// <summary>
    /// The collectors run their batches on the SQL Server stand-in, which answers them from its own databases,
    /// settings and counters, and from this machine through OLE Automation and WMI.
    /// </summary>
    public class CollectorTests : IClassFixture<StandInSqlServer>, IDisposable
    {
        private readonly StandInSqlServer sql;
        private readonly ISqlConnection connection;
        private readonly CollectorState state;
        private readonly SqlServerVersion version;

        public CollectorTests(StandInSqlServer sql)
        {
            this.sql = sql;
            var info = new SqlServerConnectionInfo(sql.InstanceName, "master", "sa", sql.SaPassword);
            connection = SqlServerHelper.OpenConnection(info);
            state = new CollectorState(info, connection);
            SqlServerVersion.TryRead(connection, out version);
        }

        public void Dispose()
        {
            connection.Dispose();
        }

        private void Run(string tsql)
        {
            connection.ExecuteScalar(tsql);
        }

        private void SetOleAutomation(int value)
        {
            Run("EXEC sp_configure 'show advanced options', 1; RECONFIGURE; EXEC sp_configure 'Ole Automation Procedures', " + value + "; RECONFIGURE;");
        }

        [Fact]
        public void InstanceCollectorsReadItsPropertiesAndOptions()
        {
            var properties = new InstancePropertiesCollector(version, state);
            properties.Run();
            Assert.True(properties.IsDataValid);
            Assert.Equal(sql.Port, properties.Port);
            Assert.Equal(version.Version, SqlServerVersion.FromVersion(properties.ProductVersion).Version);
            Assert.False(properties.IsCaseSensitive);

            Run("EXEC sp_configure 'show advanced options', 1; RECONFIGURE; EXEC sp_configure 'optimize for ad hoc workloads', 1; RECONFIGURE;");
            var options = new InstanceConfigurationsCollector(version, state);
            options.Run();
            Assert.Equal(1, options.Configs.Single(c => c.ConfigurationId == (int)InstanceConfigurations.OptimizeAdHocWorkloads).ValueInUse);
            Assert.Equal(0, options.Configs.Single(c => c.ConfigurationId == (int)InstanceConfigurations.xp_cmdshell).ValueInUse);
        }

        [Fact]
        public void DatabaseCollectorsReadEachDatabaseWithItsFilesBackupsAndChecks()
        {
            Run("CREATE DATABASE Sales; CREATE TABLE Sales.dbo.Orders (Id int, Note nvarchar(4000)); INSERT INTO Sales.dbo.Orders VALUES (1, REPLICATE(N'x', 4000));");
            var files = new DatabaseFilesCollector(version, state);
            files.Run();
            var sales = files.Databases.Single(d => d.Name == "Sales");
            Assert.False(sales.SystemDatabase);
            Assert.Equal(new[] { "Sales", "Sales_log" }, sales.Files.Select(f => f.FileName));
            Assert.Equal((new FileInfo(Path.Combine(sql.DataFolder, "Sales.sqlite")).Length + 8191) / 8192, sales.Files[0].PageCount);
            Assert.Equal(DateTime.MinValue, sales.LastBackup);

            var capacity = new DatabaseCapacityCollector(version, state);
            capacity.Run();
            Assert.Equal(sales.Files[0].PageCount, capacity.Databases.Single(d => d.DatabaseName == "Sales").DataPageCount);

            var never = new LastDbccCheckdbCollector(version, "Sales", state);
            never.Run();
            Assert.Equal(new DateTime(1900, 1, 1), never.Timestamp);

            Run("DBCC CHECKDB(Sales) WITH NO_INFOMSGS; BACKUP DATABASE Sales TO DISK = '" + Path.Combine(sql.DataFolder, "Sales.bak") + "';");
            var checkedNow = new LastDbccCheckdbCollector(version, "Sales", state);
            checkedNow.Run();
            Assert.InRange(checkedNow.Timestamp, DateTime.Now.AddMinutes(-1), DateTime.Now);
            var backedUp = new DatabaseFilesCollector(version, state);
            backedUp.Run();
            sales = backedUp.Databases.Single(d => d.Name == "Sales");
            Assert.InRange(sales.LastFullBackup, DateTime.Now.AddMinutes(-1), DateTime.Now);
            Assert.Equal(DateTime.MinValue, sales.LastLogBackup);
        }

        [Fact]
        public void DatabaseTakenOfflineShowsItsState()
        {
            Run("CREATE DATABASE Archive; ALTER DATABASE Archive SET OFFLINE;");
            var files = new DatabaseFilesCollector(version, state);
            files.Run();
            var archive = files.Databases.Single(d => d.Name == "Archive");
            Assert.Equal((int)DatabaseAvailability.Offline, archive.State);
            Assert.All(archive.Files, f => Assert.Equal((byte)DatabaseAvailability.Offline, f.State));

            var availability = new DatabaseAvailabilityCollector(version, state);
            availability.Run();
            Assert.Equal(DatabaseAvailability.Offline, availability.Databases.Single(d => d.Name == "Archive").State);
            Assert.Equal(DatabaseStatus.Offline | DatabaseStatus.CleanlyShutdown, availability.Databases.Single(d => d.Name == "Archive").Status);
            Assert.Equal(DatabaseStatus.Normal, availability.Databases.Single(d => d.Name == "master").Status);
        }

        [Fact]
        public void WmiCollectorReadsThisHostThroughOleAutomationOnlyWhenEnabled()
        {
            SetOleAutomation(0);
            var blocked = new WMIOperatingSystemCollector(version, state);
            blocked.Run();
            Assert.False(blocked.IsDataValid);

            SetOleAutomation(1);
            var os = new WMIOperatingSystemCollector(version, state);
            os.Run();
            Assert.True(os.IsDataValid);
            Assert.Equal(SqlServerHelper.GetMachineName(connection), os.OsInfo.SystemName);
            Assert.True(new Version(os.OsInfo.Version).Major > 0);

            var adapters = new WMINetworkAdapterConfigCollector(version, state);
            adapters.Run();
            Assert.Contains(adapters.Configs, c => c.IPEnabled && c.IPAddress.Split(',').Contains("127.0.0.1"));
        }

        [Fact]
        public void PerformanceCounterCooksIntoARateBetweenTwoSamples()
        {
            SetOleAutomation(1);
            var first = new WMIPerfSqlGeneralStatsCollector(version, state, sql.InstanceName);
            first.Run();
            for (int i = 0; i < 3; i++)
            {
                using (var login = new SqlConnection("Data Source=" + sql.InstanceName + ";User ID=sa;Password=" + sql.SaPassword + ";Pooling=false"))
                {
                    login.Open();
                }
            }
            var second = new WMIPerfSqlGeneralStatsCollector(version, state, sql.InstanceName);
            second.Run();

            var before = first.Stats.LoginsPerSec;
            var after = second.Stats.LoginsPerSec;
            Assert.Equal(before.Raw + 3, after.Raw);
            after.CalculateCooked(new RawPerformanceCounter { Metric = before.Metric, Value = before.Raw, Timestamp = before.Timestamp });
            double seconds = (after.Timestamp - before.Timestamp) / (double)after.Frequency;
            Assert.Equal((ulong)Math.Round(3 / seconds, MidpointRounding.AwayFromZero), after.Cooked);
        }
    }
}

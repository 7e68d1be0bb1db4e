using System;
using System.IO;
using System.Linq;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.Tests.Infrastructure;
using Melretro.SQLelements.Core.Services.Collectors;
using Melretro.SQLelements.Core.Services.Collectors.SQL;
using Xunit;

namespace Melretro.Tests
{
    /// <summary>
    /// Collectors whose readings no job test reads back, run on the SQL Server stand-in, which answers them from
    /// its own databases and backup history, and from this machine through OLE Automation and WMI.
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

        /// <summary>No job test reads the backup history: the last full and log backups come from msdb.</summary>
        [Fact]
        public void DatabaseFilesCollectorReadsTheLastBackupsFromMsdb()
        {
            Run("CREATE DATABASE Sales;");
            var files = new DatabaseFilesCollector(version, state);
            files.Run();
            Assert.Equal(DateTime.MinValue, files.Databases.Single(d => d.Name == "Sales").LastBackup);

            Run("BACKUP DATABASE Sales TO DISK = '" + Path.Combine(sql.DataFolder, "Sales.bak") + "';");
            var backedUp = new DatabaseFilesCollector(version, state);
            backedUp.Run();
            var sales = backedUp.Databases.Single(d => d.Name == "Sales");
            Assert.InRange(sales.LastFullBackup, DateTime.Now.AddMinutes(-1), DateTime.Now);
            Assert.Equal(DateTime.MinValue, sales.LastLogBackup);
        }

        /// <summary>No job test reads the adapters' addresses, which come from this host through OLE Automation and WMI.</summary>
        [Fact]
        public void NetworkAdapterCollectorReadsThisHostsAddressesThroughOleAutomation()
        {
            Run("EXEC sp_configure 'show advanced options', 1; RECONFIGURE; EXEC sp_configure 'Ole Automation Procedures', 1; RECONFIGURE;");
            var adapters = new WMINetworkAdapterConfigCollector(version, state);
            adapters.Run();
            Assert.Contains(adapters.Configs, c => c.IPEnabled && c.IPAddress.Split(',').Contains("127.0.0.1"));
        }
    }
}

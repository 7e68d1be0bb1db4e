using System.Linq;
using Melretro.CoreServices.Repository.Helpers;
using Melretro.CoreServices.Repository.SqlServer;
using Melretro.SQLelements.Core;
using Melretro.SQLelements.Core.Alerts;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.Tests.Infrastructure;
using Xunit;
using RepositoryUpdater = Melretro.CoreServices.Repository.RepositoryUpdater;
using SqlServerDatabaseInfo = Melretro.SQLelements.Common.SqlServer.SqlServerDatabaseInfo;

namespace Melretro.Tests
{
    /// <summary>
    /// Joining the collection gives these tests the one fixture whose repository the static
    /// RepositoryManager points at.
    /// </summary>
    [Collection("SQLelementsRepository")]
    public class SQLelementsRepositoryTests
    {
        private readonly SQLelementsRepositoryFixture repository;

        public SQLelementsRepositoryTests(SQLelementsRepositoryFixture repository)
        {
            this.repository = repository;
        }

        /// <summary>
        /// RepositoryManager.Initialize creates the repository with its version; an upgrade of an older
        /// repository runs every script again and keeps the data, its settings and the seeded rows as they were.
        /// </summary>
        [Fact]
        public void InitializeCreatesTheRepositoryAndAnUpgradeKeepsItsData()
        {
            // The sa login reads the repository database directly, apart from the integrated login
            // RepositoryManager uses.
            var sa = new SqlServerConnectionInfo(repository.Sql.InstanceName, CoreSettings.RepositoryDatabase, "sa", repository.Sql.SaPassword);
            // Expected both after creation and after the upgrade.
            string version = new RepositoryVersion().Version.ToString();
            Assert.True(repository.Initialized);
            Assert.Equal(version, SqlServerHelper.ExecuteScalar(sa, "SELECT dbo.f_GetRepositoryVersion()"));

            RepositoryManager.p_RegisterInstance(new Instance { Name = @"UPGRADE1\SQL", Owner = "dba" });
            RepositoryManager.p_SetAlertEnabled((int)AlertMetrics.DatabaseAutoShrinkEnabled, false);
            // Recreating the function to return 1.0.2 makes the repository look older, so the
            // updater below has something to upgrade.
            SqlServerHelper.ExecuteNonQuery(sa, "DROP FUNCTION dbo.f_GetRepositoryVersion");
            SqlServerHelper.ExecuteNonQuery(sa, "CREATE FUNCTION dbo.f_GetRepositoryVersion() RETURNS nvarchar(32) AS BEGIN RETURN N'1.0.2' END");

            // The updater takes the scripts embedded in the core assembly under this resource
            // prefix.
            new RepositoryUpdater(typeof(RepositoryManager).Assembly, "melretro.sqlelements.core.repository.")
                .Run(sa, new SqlServerDatabaseInfo(sa.InstanceName, CoreSettings.RepositoryDatabase), new RepositoryVersion().Version);

            Assert.Equal(version, SqlServerHelper.ExecuteScalar(sa, "SELECT dbo.f_GetRepositoryVersion()"));
            var instance = RepositoryManager.p_GetInstanceByName(@"UPGRADE1\SQL");
            Assert.True(instance.IsRegistered);
            Assert.Equal("dba", instance.Owner);
            var metadata = RepositoryManager.p_GetAlertMetaData(null, false);
            // The count is still 17 after the scripts ran again, so they added no duplicate seeded
            // rows.
            Assert.Equal(17, metadata.Count);
            Assert.False(metadata.Single(m => m.ID == (int)AlertMetrics.DatabaseAutoShrinkEnabled).Enabled);
            Assert.Equal(17, RepositoryManager.p_GetAlertThresholds(null, null, null, null, null).Count);
        }

        /// <summary>A name that matches no instance is reported as not found.</summary>
        [Fact]
        public void ANameOfNoInstanceIsNotFound()
        {
            var e = Assert.Throws<Melretro.SQLelements.Core.Exceptions.CoreException>(() => InstanceManager.GetUnifiedInstanceID(@"NOSUCH1\SQL"));
            Assert.Equal((int)Melretro.SQLelements.Core.Exceptions.CoreErrorCode.FailedToFindInstance, e.ErrorCode);
        }
    }
}

using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Core;
using Melretro.SQLelements.Core.Alerts;
using Melretro.SQLelements.Core.CommonLayer;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services.Jobs;
using Melretro.SQLelements.Service.Web;
using Melretro.Tests.Infrastructure;
using Xunit;

namespace Melretro.Tests
{
    /// <summary>
    /// Alerts the collection jobs raise and clear on a stand-in instance, and the alert mail they send
    /// to the subscribers through a real SMTP server.
    /// </summary>
    [Collection("SQLelementsRepository")]
    public class AlertTests
    {
        public AlertTests(SQLelementsRepositoryFixture repository)
        {
            // As in CollectionJobTests: CoreServices does not run here, and a down instance is not pinged.
            CoreSettings.CoreServicesBaseUrl = "http://127.0.0.1:" + StandInSqlServer.FreePort() + "/EvbeRen";
            CommonGlobals.DisableIcmpPing = true;
            CoreSettings.AvailabilityCheckConnectTimeout = 1;
        }

        /// <summary>A user CoreServices tells the service of (NotifyChange) and, unless null, the user's subscription.</summary>
        private static void Subscribe(int userId, bool? defaultOptIn, int instanceId, bool? instanceOptIn)
        {
            new WebService().ReceiveChangeNotification(new ChangeNotification { ResourceId = userId, ResourceType = "U", ChangeType = ChangeType.Upsert,
                ChangedObject = new User { Id = userId, EmailAddress = "user" + userId + "@mail.example" } });
            if (!defaultOptIn.HasValue) return;
            var subscription = new UserAlertSubscription(userId, defaultOptIn.Value);
            if (instanceOptIn.HasValue) subscription.InstanceOptIns[instanceId] = instanceOptIn.Value;
            RepositoryManager.p_InsertUpdateAlertSubscriptions(subscription);
        }

        /// <summary>
        /// An instance that goes down is mailed, with its template's title, preview and advice, to the
        /// users who opted in for it, by default or for that instance alone, and to a user who never
        /// chose (opted in).
        /// </summary>
        [Fact]
        public void AnInstanceDownIsMailedToTheUsersWhoOptedInForIt()
        {
            using (var smtp = new SmtpServer())
            using (var monitored = new MonitoredInstance())
            {
                CoreSettings.emailSettings = new EmailSettings { SmtpServerName = "127.0.0.1", SmtpServerPort = smtp.Port, FromAddr = "sqlelements@mail.example", Footer = "-- Melretro" };
                ProductConfig.WriteEmailSettings();
                try
                {
                    Subscribe(9101, false, monitored.ID, true);
                    Subscribe(9102, true, monitored.ID, false);
                    Subscribe(9103, null, monitored.ID, null);
                    Subscribe(9104, false, monitored.ID, null);
                    monitored.Sql.Stop();
                    SqlConnection.ClearAllPools();
                    monitored.Perform((s, i) => new InstanceAvailabilityJob(s, i));

                    var mail = smtp.WaitForMail(1).Single();
                    string name = monitored.Sql.InstanceName;
                    Assert.Equal(new[] { "user9101@mail.example", "user9103@mail.example" }, mail.Recipients);
                    Assert.Equal("sqlelements@mail.example", mail.Headers["From"]);
                    Assert.Equal("Instance " + name + " is down (Connection Failed)", mail.Headers["Subject"]);
                    Assert.Equal("Instance " + name + " cannot be reached: Connection Failed.\n\n" +
                        "Check that the SQL Server service and its host are running and that the network reaches them.\n\n-- Melretro", mail.Body);
                }
                finally
                {
                    CoreSettings.emailSettings = new EmailSettings { SmtpServerName = "none" };
                    ProductConfig.WriteEmailSettings();
                }
            }
        }

        /// <summary>
        /// A backup is stale past the threshold's days (7 for critical), not at them, and the alert
        /// clears once a new backup is taken.
        /// </summary>
        [Fact]
        public void AStaleBackupIsRaisedPastItsThresholdAndClearedByANewBackup()
        {
            using (var monitored = new MonitoredInstance())
            {
                string backup = "BACKUP DATABASE Sales TO DISK = '" + Path.Combine(monitored.Sql.DataFolder, "Sales.bak") + "';";
                monitored.Run("CREATE DATABASE Sales; ALTER DATABASE Sales SET RECOVERY SIMPLE; " + backup);
                var alerts = new Dictionary<int, Alert>();
                foreach (int days in new[] { 7, 8 })
                {
                    monitored.Run("UPDATE msdb.dbo.backupset SET backup_finish_date = DATEADD(day, -" + days + ", GETDATE()) WHERE database_name = 'Sales'");
                    monitored.Perform((s, i) => new GatherInstanceConfigurationJob(s, i));
                    alerts[days] = Stale(monitored);
                }
                Assert.Null(alerts[7]);
                Assert.Equal(Severity.Critical, alerts[8].Severity);
                Assert.Equal(8, (int)alerts[8].Value);

                monitored.Run(backup);
                monitored.Perform((s, i) => new GatherInstanceConfigurationJob(s, i));
                Assert.Null(Stale(monitored));
            }
        }

        /// <summary>
        /// Where more is better the thresholds are minimums: a reading under the critical one is
        /// critical, one under the warning one a warning.
        /// </summary>
        [Fact]
        public void AMoreIsBetterReadingTakesTheSeverityOfTheLowestThresholdItIsUnder()
        {
            var definition = (InstanceAlertDefinition)AlertDefinition.CreateAlertDefinition(new AlertMetaData { ID = (int)AlertMetrics.InstanceSlow,
                Enabled = true, IsMoreBetter = true, IsCriticalSupported = true, IsWarningSupported = true, IsInformationalSupported = true });
            definition.AddThreshold(new AlertThreshold { Critical = 10, Warning = 30, Informational = 50 });
            Assert.Equal(new[] { Severity.Critical, Severity.Warning, Severity.Informational, Severity.OK },
                new double?[] { 5, 25, 45, 60 }.Select(v => definition.Evaluate(new Instance { ID = 1 }, v)).ToArray());
        }

        private static Alert Stale(MonitoredInstance monitored)
        {
            return RepositoryManager.p_GetInstanceRecommendations(monitored.ID, false)
                .SingleOrDefault(a => a.Metric == AlertMetrics.DatabaseStaleBackup && a.DatabaseName == "Sales");
        }
    }
}

using System;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using Melretro.CoreServices.Common.Core;
using Melretro.CoreServices.Repository.Helpers;
using Melretro.CoreServices.Repository.SqlServer;
using Melretro.SQLelements.Common.Rest;
using Melretro.SQLelements.Core;
using Melretro.SQLelements.Core.Alerts;
using Melretro.SQLelements.Core.CommonLayer;
using Melretro.SQLelements.Core.Licensing;
using Melretro.SQLelements.Service.DataContracts.v1;
using Melretro.Tests.Infrastructure;
using Xunit;

namespace Melretro.Tests
{
    /// <summary>
    /// The service's alert, e-mail, licence, scheduler and product settings operations, called over
    /// its REST API.
    /// </summary>
    [Collection("SQLelements")]
    public class SQLelementsAlertServiceTests
    {
        /// <summary>
        /// xUnit runs the tests of one collection one at a time, so tests never change this shared
        /// service at the same moment.
        /// </summary>
        private readonly SQLelementsFixture service;

        public SQLelementsAlertServiceTests(SQLelementsFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void AlertMetaDataIsTurnedOffAndOnAndHasItsThresholds()
        {
            // Reading the metadata again on each call lets the asserts see the stored flag after
            // each PUT; Single throws unless exactly one entry comes back.
            Func<AlertMetaData> xpCmdShell = () => service.Call<AlertMetaDataCollection>(HttpVerb.GET, "v1/Alerts/GetAlertMetaData?metric_id=10&template=true").Single();
            Assert.Equal("xp_cmdshell is enabled on {1}", xpCmdShell().Template.Title);

            service.Send(HttpVerb.PUT, "v1/Alerts/SetAlertDisabled?metric_id=10");
            Assert.False(xpCmdShell().Enabled);
            // Enabling last leaves metric 10 enabled for later tests on the shared service.
            service.Send(HttpVerb.PUT, "v1/Alerts/SetAlertEnabled?metric_id=10");
            Assert.True(xpCmdShell().Enabled);

            var stale = service.Call<AlertThresholdCollection>(HttpVerb.GET, "v1/Alerts/GetAlertThreshold?metric_id=2").Single();
            // Comparing one tuple puts both thresholds into the failure message.
            Assert.Equal(Tuple.Create(7d, 1d), Tuple.Create(stale.Critical, stale.Warning));
        }

        /// <summary>
        /// An instance's alert (stored as the availability job stores it) is counted and listed
        /// among the action items, refreshed (its job is dropped while collection is suspended) and
        /// cleared.
        /// </summary>
        [Fact]
        public void AnAlertIsAnActionItemUntilItIsCleared()
        {
            service.Send(HttpVerb.POST, "v1/Instances/AddSQLInstance", new SQLInstanceAdd { SQLServerName = "S9ALERTS", IntegratedSecurity = false, SQLUsername = "sa", SkipValidation = true });
            var sa = new SqlServerConnectionInfo(service.CoreServices.Sql.InstanceName, "SQLelementsRepository", "sa", service.CoreServices.Sql.SaPassword);
            // The instance id is looked up by name and the procedure returns the new alert id
            // through an OUTPUT parameter; the final SELECT makes it the scalar result, and the
            // unboxing cast throws if no id comes back.
            int alertId = (int)SqlServerHelper.ExecuteScalar(sa, "DECLARE @instance int = (SELECT instance_id FROM dbo.instances WHERE name = @name), @alert int; " +
                "EXEC dbo.p_InsertUpdateInstanceAlert 8, @instance, 3, 3, 4, @alert OUTPUT; SELECT @alert", new SqlParameter("@name", "S9ALERTS"));
            // Only the type changes between the two queries: Summary and Detail return the
            // different rows asserted below.
            Func<string, SQLActionItemCollection> items = type => service.Call<SQLActionItemCollection>(HttpVerb.GET, "v1/Alerts/GetActionItemData?instance_id=S9ALERTS&type=" + type + "&metric_id=");

            var count = items("Summary").Single();
            Assert.Equal(Tuple.Create(AlertMetrics.InstanceDown, Severity.Critical, 1d), Tuple.Create(count.Metric, count.Severity, count.Value.Value));
            var item = items("Detail").Single();
            Assert.Equal(Tuple.Create(alertId, "S9ALERTS", "Connection Failed"), Tuple.Create(item.ID, item.InstanceName, item.ValueTranslated));

            service.Send(HttpVerb.PUT, "v1/Alerts/RefreshAlerts", new IdCollection { alertId });
            // Send throws on an error status, so reaching the assert shows that the service
            // accepted both the refresh and the clear.
            service.Send(HttpVerb.PUT, "v1/Alerts/ClearAlerts", new IdCollection { alertId });
            // Once the alert is cleared, nothing is left to count for S9ALERTS.
            Assert.Empty(items("Summary"));
        }

        /// <summary>
        /// A user CoreServices tells of is opted in to alert mail until a subscription says otherwise.
        /// </summary>
        [Fact]
        public void AUserIsOptedInUntilTheSubscriptionSaysOtherwise()
        {
            // The user is created through CoreServices' API and not the service's own, so the
            // service learns of it only later.
            var user = service.CoreServices.Call<User>(HttpVerb.POST, "Users", new CreateUser { Name = "s9optin", Type = "U", Email = "s9optin@mail.example" });
            string path = "v1/Alerts/GetSubscriptions?user_id=" + user.Id;
            // Single throws until exactly one subscription exists; WaitFor treats that as not
            // ready and retries for up to 30 seconds.
            StandInSqlServer.WaitFor(TimeSpan.FromSeconds(30), () => service.Call<AlertSubscriptionCollection>(HttpVerb.GET, path).Single().DefaultOptIn);

            // The default is turned off while instance 3 alone is opted in; the read-back checks
            // that both parts were stored.
            service.Send(HttpVerb.PUT, "v1/Alerts/SetSubscriptions", new AlertSubscription { UserId = user.Id, DefaultOptIn = false,
                InstanceSubscriptions = new InstanceAlertSubscriptionCollection { new InstanceAlertSubscription { InstanceId = 3, OptIn = true } } });

            var subscription = service.Call<AlertSubscriptionCollection>(HttpVerb.GET, path).Single();
            Assert.False(subscription.DefaultOptIn);
            Assert.Equal(Tuple.Create(3, true), Tuple.Create(subscription.InstanceSubscriptions.Single().InstanceId, subscription.InstanceSubscriptions.Single().OptIn));
        }

        /// <summary>
        /// E-mail is configured once a server and a sender are set; the settings keep the password
        /// as given (encrypted), and a test mail reaches the SMTP server.
        /// </summary>
        [Fact]
        public void EmailIsConfiguredAndATestMailArrives()
        {
            // These run before any SMTP settings are sent, so they see the service's unset state.
            Assert.False(service.Call<bool>(HttpVerb.GET, "v1/IsEmailConfigured"));
            Assert.Equal("none", service.Call<EmailConfiguration>(HttpVerb.GET, "v1/GetEmailConfiguration").SmtpServerName);
            using (var smtp = new SmtpServer())
            {
                // The password is encrypted here; the equality check below needs every field, this
                // ciphertext included, to come back exactly as sent.
                var settings = new EmailConfiguration { SmtpServerName = "127.0.0.1", SmtpServerPort = smtp.Port, UserName = "mailer",
                    EncryptedPassword = Melretro.SQLelements.Common.Helpers.EncryptionHelper.QuickEncrypt("mail-secret"),
                    FromAddr = "sqlelements@mail.example", ReplyToAddr = "", ToList = "dba@mail.example", CCList = "", Footer = "-- S13" };
                service.Send(HttpVerb.PUT, "v1/SetEmailConfiguration", settings);

                Assert.True(service.Call<bool>(HttpVerb.GET, "v1/IsEmailConfigured"));
                Assert.Equal(settings, service.Call<EmailConfiguration>(HttpVerb.GET, "v1/GetEmailConfiguration"));
                service.Send(HttpVerb.PUT, "v1/SendTestEmail", settings);
                // WaitForMail polls the Maildir's new folder for up to 30 seconds and throws if no
                // mail arrives.
                var mail = smtp.WaitForMail(1).Single();
                // Recipients come from the X-RcptTo header that the aiosmtpd Mailbox handler
                // writes, trimmed and sorted.
                Assert.Equal(new[] { "dba@mail.example" }, mail.Recipients);
                Assert.Equal(CoreSettings.ProductName + " test email", mail.Headers["Subject"]);
                // Mail turns CRLF into LF and trims trailing newlines, so the footer must follow a
                // blank line at the very end.
                Assert.EndsWith("\n\n-- S13", mail.Body);
            }
        }

        /// <summary>
        /// The licence stand-in refuses the trial the product makes, and the summary says so; a key
        /// given is refused with the code's message and decodes as refused.
        /// </summary>
        [Fact]
        public void TheTrialAndAnyKeyAreRefused()
        {
            var license = service.Call<LicenseDetails>(HttpVerb.GET, "v1/License/GetLicense");
            Assert.Equal(Tuple.Create(LicenseStatus.KeyNotValid, true, "Key is not a valid license key."), Tuple.Create(license.Status, license.IsTrial, license.Comment));
            Assert.False(string.IsNullOrEmpty(license.KeyString));

            // Failure asserts that the PUT throws and decodes the JSON error body as a string.
            Assert.Equal(Tuple.Create(HttpStatusCode.InternalServerError, "Key is not a valid license key."), service.Failure(HttpVerb.PUT, "v1/License/SetLicense?license_key=S12-KEY"));
            var decoded = service.Call<LicenseDetails>(HttpVerb.GET, "v1/License/DecodeLicense?license_key=S12-KEY");
            Assert.Equal(Tuple.Create(LicenseStatus.KeyNotValid, "S12-KEY", "Key is not a valid license key."), Tuple.Create(decoded.Status, decoded.KeyString, decoded.Comment));
            // The refused SetLicense leaves the stored key as it was before.
            Assert.Equal(license.KeyString, service.Call<LicenseDetails>(HttpVerb.GET, "v1/License/GetLicense").KeyString);
        }

        [Fact]
        public void AJobRunOnDemandIsDroppedWhileCollectionIsSuspended()
        {
            // The RunJob assert below holds only while the scheduler is Suspended, so the test
            // first waits up to a minute for that status.
            StandInSqlServer.WaitFor(TimeSpan.FromMinutes(1), () => service.Call<SchedulerStatusInfo>(HttpVerb.GET, "v1/Scheduler/GetStatus").Status == "Suspended");
            // The instance_id is empty and the body is an empty id array; while collection is
            // suspended the job must not start.
            service.Send(HttpVerb.POST, "v1/Scheduler/RunJob?instance_id=&job=GroomRepository", new int[0]);
            Assert.Empty(service.Call<string[]>(HttpVerb.GET, "v1/Scheduler/GetRunningJobs"));
            // An unknown job name is answered with 400, and Item1 holds the status.
            Assert.Equal(HttpStatusCode.BadRequest, service.Failure(HttpVerb.POST, "v1/Scheduler/RunJob?instance_id=&job=NoSuchJob").Item1);
        }

        /// <summary>
        /// Each setting given is stored; one left out keeps its value.
        /// </summary>
        [Fact]
        public void ProductConfigurationStoresTheSettingsGiven()
        {
            // Checks the starting value, so the second assert shows that a setting left out keeps
            // it.
            Assert.True(service.Call<WebProductConfiguration>(HttpVerb.GET, "v1/GetProductConfiguration").AutoRegisterDiscoveredInstances);
            // Only this property is set; the others stay null and count as left out.
            service.Send(HttpVerb.PUT, "v1/SetProductConfiguration", new WebProductConfiguration { AutoRegisterExcludeExpressEditionInstances = false });

            var config = service.Call<WebProductConfiguration>(HttpVerb.GET, "v1/GetProductConfiguration");
            // .Value throws if the service returns null for either setting.
            Assert.Equal(Tuple.Create(true, false), Tuple.Create(config.AutoRegisterDiscoveredInstances.Value, config.AutoRegisterExcludeExpressEditionInstances.Value));
        }
    }
}

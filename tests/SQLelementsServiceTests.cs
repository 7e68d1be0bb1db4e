/*
 * Checks the service's own lifecycle and housekeeping against a running service and its
 * CoreServices. It covers repository creation, registration and licence state at start, version
 * and status operations, and logging flags. It also covers settings kept across a restart, tags
 * read from CoreServices, and the dropping of alert subscriptions when CoreServices deletes a
 * user. Background work is awaited with StandInSqlServer.WaitFor before asserting, and Registered
 * supplies the application id that the CoreServices calls need. SettingsAreKeptAcrossARestart
 * restarts the shared service, so the settings it writes outlive the test.
 */
using System;
using System.Linq;
using Melretro.CoreServices.Common.Core;
using Melretro.CoreServices.Repository.Helpers;
using Melretro.CoreServices.Repository.SqlServer;
using Melretro.SQLelements.Common.Rest;
using Melretro.SQLelements.Core.CommonLayer;
using Melretro.SQLelements.Core.Licensing;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Service.DataContracts.v1;
using Melretro.SQLelements.Service.Web;
using Melretro.Tests.Infrastructure;
using Xunit;
using CreateInstance = Melretro.CoreServices.Common.Core.CreateInstance;
using CreateInstanceResults = Melretro.CoreServices.Common.Core.CreateInstanceResults;
using CreateInstances = Melretro.CoreServices.Common.Core.CreateInstances;
using GetServiceStatusResponse = Melretro.SQLelements.Service.DataContracts.v1.GetServiceStatusResponse;

namespace Melretro.Tests
{
    /// <summary>
    /// The fixture is shared by every class of this collection, and xUnit runs those classes one
    /// after another, so a restart or setting made here is seen by them.
    /// </summary>
    [Collection("SQLelements")]
    public class SQLelementsServiceTests
    {
        private readonly SQLelementsFixture service;

        public SQLelementsServiceTests(SQLelementsFixture service)
        {
            this.service = service;
        }

        private Application Registered()
        {
            // Null until the service has registered with CoreServices in the background after
            // start, so callers wait for a non-null result first.
            return service.CoreServices.Call<ApplicationCollection>(HttpVerb.GET, "Applications").SingleOrDefault(a => a.Abbreviation == "SQLelements");
        }

        /// <summary>
        /// At its start the service creates its repository, registers with CoreServices, finds the
        /// licence refused and suspends collection, and its heartbeat pings CoreServices.
        /// </summary>
        [Fact]
        public void StartCreatesTheRepositoryRegistersAndSuspendsCollectionForTheLicence()
        {
            var sa = new SqlServerConnectionInfo(service.CoreServices.Sql.InstanceName, "SQLelementsRepository", "sa", service.CoreServices.Sql.SaPassword);
            // The repository's version function must return the RepositoryVersion of this build,
            // which shows the service created the repository at start.
            Assert.Equal(new RepositoryVersion().Version.ToString(), SqlServerHelper.ExecuteScalar(sa, "SELECT dbo.f_GetRepositoryVersion()"));
            // WaitFor keeps evaluating the condition until it holds or the time runs out.
            StandInSqlServer.WaitFor(TimeSpan.FromMinutes(1), () => Registered() != null);
            // The registered URL has no trailing slash, while BaseUrl ends in one because
            // operation paths are appended to it.
            Assert.Equal(service.BaseUrl.TrimEnd('/'), Registered().ServiceBaseUrl);
            // Collection is suspended because the licence is refused, which the next line reads as
            // KeyNotValid.
            StandInSqlServer.WaitFor(TimeSpan.FromMinutes(1), () => service.Call<SchedulerStatusInfo>(HttpVerb.GET, "v1/Scheduler/GetStatus").Status == "Suspended");
            Assert.Equal(LicenseStatus.KeyNotValid, service.Call<LicenseDetails>(HttpVerb.GET, "v1/License/GetLicense").Status);
            // The heartbeat's ping line must reach the log within two minutes.
            StandInSqlServer.WaitFor(TimeSpan.FromMinutes(2), () => service.Log().Contains("EvbeRen: Ping localhost status:Success"));
        }

        /// <summary>
        /// The service operations answer, and the logging options, forced cleanup and process
        /// information reach the log.
        /// </summary>
        [Fact]
        public void ServiceOperationsAnswerAndLog()
        {
            // GetVersion answers the assembly version of WebService.
            Assert.Equal(typeof(WebService).Assembly.GetName().Version.ToString(), service.Call<string>(HttpVerb.GET, "v1/GetVersion"));
            Assert.Equal("2", service.Call<string>(HttpVerb.GET, "v2/GetApiVersion"));
            var status = service.Call<GetServiceStatusResponse>(HttpVerb.GET, "v2/GetServiceStatus");
            Assert.True(status.CanRun);
            Assert.Empty(status.ServiceStatuses);

            // With the RestAPIRequest flag the service logs each REST request, so the ForceCleanup
            // call is logged; after the flags go back to Default, the GetVersion call is not.
            service.Send(HttpVerb.PUT, "v1/SetLoggingOptions", new WebLoggingOptions { LoggingFlags = "RestAPIRequest" });
            service.Send(HttpVerb.POST, "v1/ForceCleanup");
            service.Send(HttpVerb.POST, "v1/LogProcessInfo");
            service.Send(HttpVerb.PUT, "v1/SetLoggingOptions", new WebLoggingOptions { LoggingFlags = "Default" });
            service.Send(HttpVerb.GET, "v1/GetVersion");

            string log = service.Log();
            Assert.Contains("REST request: POST " + service.BaseUrl + "v1/ForceCleanup", log);
            Assert.DoesNotContain("REST request: GET " + service.BaseUrl + "v1/GetVersion", log);
            Assert.Contains("ForceCleanup: managed heap", log);
            // The working set is printed with digit grouping, so the pattern allows commas.
            Assert.Matches(@"WebService: Process .* working set [\d,]+ bytes", log);
        }

        /// <summary>
        /// The CoreServices URL (in the program's settings) and the availability check options (in
        /// the repository) are kept across a restart.
        /// </summary>
        [Fact]
        public void SettingsAreKeptAcrossARestart()
        {
            string url = service.CoreServices.BaseUrl.Replace("localhost", "127.0.0.1").TrimEnd('/');
            // A value that is not a URL is refused with 400 Bad Request.
            Assert.Equal(System.Net.HttpStatusCode.BadRequest, service.Failure(HttpVerb.PUT, "v1/SetCoreServicesBaseUrl?url=not-a-url").Item1);
            // Joins the four options into one comma-separated string, so a single assert compares
            // them in order.
            Func<AvailabilityCheckOptions, string> values = o => string.Join(",", o.AvailabilityCheckInterval, o.AvailabilityCheckConnectTimeout, o.AvailabilityDownAlertWaitTime, o.AvailabilitySlowAlertWaitTime);
            // The defaults, before anything is changed.
            Assert.Equal("30,15,0,0", values(service.Call<AvailabilityCheckOptions>(HttpVerb.GET, "v1/Alerts/GetAvailabilityCheckOptions")));

            service.Send(HttpVerb.PUT, "v1/SetCoreServicesBaseUrl?url=" + Uri.EscapeDataString(url));
            service.Send(HttpVerb.PUT, "v1/Alerts/SetAvailabilityCheckOptions", new AvailabilityCheckOptions
                { AvailabilityCheckInterval = 120, AvailabilityCheckConnectTimeout = 5, AvailabilityDownAlertWaitTime = 10, AvailabilitySlowAlertWaitTime = 20 });
            // Both settings are written before the restart and read back only after it.
            service.Restart();

            Assert.Equal(url, service.Call<string>(HttpVerb.GET, "v1/GetCoreServicesBaseUrl"));
            Assert.Equal("120,5,10,20", values(service.Call<AvailabilityCheckOptions>(HttpVerb.GET, "v1/Alerts/GetAvailabilityCheckOptions")));

            // Options a client leaves out keep their current values.
            new RestClient(service.BaseUrl + "v1/Alerts/SetAvailabilityCheckOptions") { Method = HttpVerb.PUT, PostData = "{\"AvailabilityCheckInterval\":60}" }.MakeRequest();
            // Only the interval changes; the three other options keep 5, 10 and 20.
            Assert.Equal("60,5,10,20", values(service.Call<AvailabilityCheckOptions>(HttpVerb.GET, "v1/Alerts/GetAvailabilityCheckOptions")));
        }

        [Fact]
        public void TagsComeFromTheApplicationsInstancesInCoreServices()
        {
            // Registered().Id is used below, so registration must have finished first.
            StandInSqlServer.WaitFor(TimeSpan.FromMinutes(1), () => Registered() != null);
            // CoreServices gets the instance, marks it managed for this service's application and
            // tags it; the service itself is never called about the instance.
            var instances = new CreateInstances { new CreateInstance { Name = "S2TAGGED", UtcFirstSeen = DateTime.UtcNow } };
            int id = service.CoreServices.Call<CreateInstanceResults>(HttpVerb.POST, "Instances", instances)[0].Instance.Id;
            service.CoreServices.Send(HttpVerb.POST, "Applications/" + Registered().Id + "/Instances",
                new SetApplicationInstanceRequests { new SetApplicationInstanceManaged { InstanceId = id, IsManaged = true } });
            service.CoreServices.Send(HttpVerb.PUT, "Instances/" + id + "/Tags", new Tags { new Tag { Name = "s2 tag" } });

            // addempty=true adds an entry with an empty name alongside the real tags.
            var tags = service.Call<WeightedTags>(HttpVerb.GET, "v1/GetTags?addempty=true");

            Assert.Contains(tags, t => t.Name == "s2 tag" && t.Weight == 1);
            Assert.Contains(tags, t => t.Name == "");
            Assert.DoesNotContain(service.Call<WeightedTags>(HttpVerb.GET, "v1/GetTags?addempty=false"), t => t.Name == "");
        }

        /// <summary>
        /// CoreServices notifies the service of a deleted user (NotifyChange), which drops the
        /// user's alert subscriptions.
        /// </summary>
        [Fact]
        public void AUserDeletedInCoreServicesLosesItsAlertSubscriptions()
        {
            StandInSqlServer.WaitFor(TimeSpan.FromMinutes(1), () => Registered() != null);
            // A CoreServices user whose Id links the service's subscriptions to it.
            var user = service.CoreServices.Call<User>(HttpVerb.POST, "Users", new CreateUser { Name = "s2alerts", Type = "U", Email = "s2alerts@mail.example" });
            // One instance subscription with DefaultOptIn off, so GetSubscriptions returns exactly
            // one entry.
            service.Send(HttpVerb.PUT, "v1/Alerts/SetSubscriptions", new AlertSubscription { UserId = user.Id, DefaultOptIn = false,
                InstanceSubscriptions = new InstanceAlertSubscriptionCollection { new InstanceAlertSubscription { InstanceId = 7, OptIn = true } } });
            string subscriptions = "v1/Alerts/GetSubscriptions?user_id=" + user.Id;
            Assert.Single(service.Call<AlertSubscriptionCollection>(HttpVerb.GET, subscriptions));

            // Deleting the user in CoreServices notifies the service, which drops the
            // subscriptions without being called directly.
            service.CoreServices.Send(HttpVerb.DELETE, "Users/" + user.Id);

            // The notification arrives asynchronously, so the count is polled until it reaches
            // zero.
            StandInSqlServer.WaitFor(TimeSpan.FromSeconds(30), () => service.Call<AlertSubscriptionCollection>(HttpVerb.GET, subscriptions).Count == 0);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.CoreServices.Common.Core;
using Melretro.CoreServices.Repository.Helpers;
using Melretro.CoreServices.Repository.SqlServer;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Rest;
using Melretro.SQLelements.Core.CommonLayer;
using Melretro.SQLelements.Core.Exceptions;
using Melretro.SQLelements.Service.DataContracts.v1;
using Melretro.Tests.Infrastructure;
using Xunit;

namespace Melretro.Tests
{
    /// <summary>
    /// The instance operations of the SQLelements service, kept in step with CoreServices'
    /// instances, SQLelements' managed application instances and tags.
    /// </summary>
    [Collection("SQLelements")]
    public class SQLelementsInstanceTests
    {
        /// <summary>
        /// Injected by xUnit as the fixture of the "SQLelements" collection, so instances added
        /// here stay visible to the other classes of that collection, and theirs to these tests.
        /// </summary>
        private readonly SQLelementsFixture service;

        public SQLelementsInstanceTests(SQLelementsFixture service)
        {
            this.service = service;
        }

        /// <summary>A SQL stand-in to monitor, whose sa login may run the OLE Automation procedures.</summary>
        private static StandInSqlServer Monitored()
        {
            // The two sp_configure calls must come in this order: 'Ole Automation Procedures' is
            // an advanced option and can only be changed once 'show advanced options' is on, and
            // each RECONFIGURE applies the change at once.
            var sql = new StandInSqlServer();
            SqlServerHelper.ExecuteScalar(new SqlServerConnectionInfo(sql.InstanceName, "master", "sa", sql.SaPassword),
                "EXEC sp_configure 'show advanced options', 1; RECONFIGURE; EXEC sp_configure 'Ole Automation Procedures', 1; RECONFIGURE;");
            return sql;
        }

        private static SQLInstanceAdd Sa(StandInSqlServer sql, string password)
        {
            return new SQLInstanceAdd { SQLServerName = sql.InstanceName, SQLUsername = "sa", SQLPassword = password, UseOleForWmi = true };
        }

        private SQLInstance Add(SQLInstanceAdd instance)
        {
            return service.Call<SQLInstance>(HttpVerb.POST, "v1/Instances/AddSQLInstance", instance);
        }

        /// <summary>
        /// The operation may carry its own query string: "GetSQLInstance?instance_id=7" becomes GET
        /// v1/Instances/GetSQLInstance?instance_id=7.
        /// </summary>
        private T Get<T>(string operation)
        {
            return service.Call<T>(HttpVerb.GET, "v1/Instances/" + operation);
        }

        private string[] Names(string operation)
        {
            // Keeps only names starting with "S4", the prefix the inventory test uses, so
            // instances left by other tests on the shared service do not change the arrays; the
            // service's order is kept, so the asserts check it too.
            return Get<SQLInstanceCollection>(operation).Select(i => i.SQLServerName).Where(n => n.StartsWith("S4")).ToArray();
        }

        private Instance Common(string name)
        {
            // Single throws unless CoreServices lists exactly one instance of that name, so a
            // duplicate registration fails the calling assert.
            return service.CoreServices.Call<Instances>(HttpVerb.GET, "Instances").Single(i => i.Name == name);
        }

        private bool Managed(string name)
        {
            // The register, remove, restore and unregister steps below flip this flag.
            return Common(name).ApplicationInstances.Any(a => a.IsManaged);
        }

        [Fact]
        public void InstancesAreRegisteredMaintainedAndUnregisteredInStepWithCoreServices()
        {
            using (StandInSqlServer sql = Monitored(), other = Monitored())
            {
                string name = sql.InstanceName;
                // Failure returns the status and message of a failing call; Item2, the message,
                // must begin with the authentication error naming the instance.
                Assert.StartsWith("Authentication failed while connecting to SQL instance " + name,
                    service.Failure(HttpVerb.POST, "v1/Instances/AddSQLInstance", Sa(sql, "wrong")).Item2);
                SQLInstanceAdd add = Sa(sql, sql.SaPassword);
                add.Owner = "s3 owner";
                add.Tags = new Tags { new Tag { Name = "s3 tag" } };
                // Adding registers the instance with CoreServices, so the returned
                // UnifiedInstanceID is CoreServices' instance Id, and the owner and tag travel
                // there too.
                string id = Add(add).UnifiedInstanceID.ToString();
                Assert.Equal(id, Common(name).Id.ToString());
                Assert.Equal("s3 owner", Common(name).Owner);
                Assert.True(Managed(name));
                Assert.Contains(service.CoreServices.Call<WeightedTags>(HttpVerb.GET, "Tags"), t => t.Name == "s3 tag");

                // The second name is the loopback address on a free port, where no SQL Server
                // listens, so its connection fails; the template supplies other's sa credentials
                // for both names.
                var bulk = new BulkSQLInstanceAdd { InstanceNames = new List<string> { other.InstanceName, "127.0.0.1," + StandInSqlServer.FreePort() }, InstanceTemplate = Sa(other, other.SaPassword) };
                var added = service.Call<SQLInstanceConnectionStatusCollection>(HttpVerb.POST, "v1/Instances/BulkAddSQLInstances", bulk);
                // One status per name, in the order given: 0 for other, SqlServerException for the
                // unreachable port.
                Assert.Equal(new[] { 0, (int)CoreErrorCode.SqlServerException }, added.Select(s => s.ErrorCode));
                Assert.True(Managed(other.InstanceName));

                // Every editable field changes at once, including UseOleForWmi turned off and a
                // new tag list.
                var update = new SQLInstanceWithTags { UnifiedInstanceID = int.Parse(id), SQLServerName = name, SQLUsername = "sa", SQLPassword = sql.SaPassword, Enabled = true,
                    UseOleForWmi = false, Owner = "s3 new owner", Location = "s3 room", Comments = "s3 note", Tags = new Tags { new Tag { Name = "s3 moved" } } };
                // The PUT body wraps the instance under an "instance" member, so the JSON object
                // is built by hand around the contract.
                new RestClient(service.BaseUrl + "v1/Instances/UpdateSQLInstance") { Method = HttpVerb.PUT, PostData = "{\"instance\":" + update.ToJSON() + "}" }.MakeRequest();
                SQLInstance updated = Get<SQLInstance>("GetSQLInstance?instance_id=" + id);
                Assert.Equal(new object[] { "s3 new owner", "s3 room", "s3 note", false }, new object[] { updated.Owner, updated.Location, updated.Comments, updated.UseOleForWmi });
                Assert.Equal("s3 room", Common(name).Location);
                // The update replaces the tags: "s3 tag" is gone and only "s3 moved" remains.
                Assert.Equal(new[] { "s3 moved" }, Get<WeightedTags>("GetInstanceTags?instance_id=" + id).Select(t => t.Name));
                // The stored credentials come back encrypted and still connect.
                updated.UseOleForWmi = true;
                // UseOleForWmi, turned off by the update, is set back on this copy before it is
                // validated.
                service.Call<SQLInstance>(HttpVerb.POST, "v1/Instances/ValidateSQLInstanceConnection", updated);

                // Disabling and then enabling are each read back through GetSQLInstance.
                service.Send(HttpVerb.PUT, "v1/Instances/EnableSQLInstance?instance_id=" + id + "&isenabled=false");
                Assert.False(Get<SQLInstance>("GetSQLInstance?instance_id=" + id).Enabled);
                service.Send(HttpVerb.PUT, "v1/Instances/EnableSQLInstance?instance_id=" + id + "&isenabled=true");
                Assert.True(Get<SQLInstance>("GetSQLInstance?instance_id=" + id).Enabled);

                // Remove, restore and unregister run in this order, each changing whether
                // CoreServices sees the instance as managed.
                service.Send(HttpVerb.DELETE, "v1/Instances/RemoveSQLInstance?instance_id=" + id);
                Assert.False(Managed(name));
                service.Send(HttpVerb.PUT, "v1/Instances/RestoreSQLInstance?instance_id=" + id);
                Assert.True(Managed(name));
                service.Send(HttpVerb.PUT, "v1/Instances/UnregisterSQLInstance?instance_id=" + id);
                Assert.False(Managed(name));
                // The licence's monitored server count equals the number of registered instances,
                // which after unregistering no longer includes this one.
                Assert.Equal(Get<SQLInstanceCollection>("GetRegisteredSQLInstances").Count, service.Call<LicenseDetails>(HttpVerb.GET, "v1/License/GetLicense").MonitoredServers);
                // An unregistered instance is listed among the removed ones.
                Assert.Contains(Get<SQLInstanceCollection>("GetRemovedSQLInstances"), i => i.SQLServerName == name);
            }
        }

        [Fact]
        public void InventoryCountsListsAndPickListsShowTheRegisteredAndRemovedInstances()
        {
            // Counts are compared as differences because the shared service already holds other
            // tests' instances.
            SQLInstanceCounts before = Get<SQLInstanceCounts>("GetSQLInstanceCounts");
            // SkipValidation lets a name with no SQL Server behind it be added without connecting.
            Add(new SQLInstanceAdd { SQLServerName = "S4KEPT", Owner = "s4 owner", Location = "s4 room", SkipValidation = true });
            int removed = Add(new SQLInstanceAdd { SQLServerName = "S4REMOVED", Owner = "s4 owner", Location = "s4 hall", SkipValidation = true }).UnifiedInstanceID;
            service.Send(HttpVerb.DELETE, "v1/Instances/RemoveSQLInstance?instance_id=" + removed);

            SQLInstanceCounts after = Get<SQLInstanceCounts>("GetSQLInstanceCounts");
            // The removed instance adds to Removed but not to Registered, so each count grows by
            // exactly one.
            Assert.Equal(new[] { before.Registered + 1, before.Removed + 1 }, new[] { after.Registered, after.Removed });
            Assert.Equal(new[] { "S4KEPT", "S4REMOVED" }, Names("GetAllSQLInstances"));
            Assert.Equal(new[] { "S4KEPT" }, Names("GetRegisteredSQLInstances"));
            Assert.Empty(Names("GetUnregisteredSQLInstances"));
            Assert.Equal(new[] { "S4REMOVED" }, Names("GetRemovedSQLInstances"));
            // The owner filter spans registered and removed instances alike, while only S4KEPT has
            // the location "s4 room".
            Assert.Equal(new[] { "S4KEPT", "S4REMOVED" }, Names("GetAllSQLInstancesByOwner?owner=s4%20owner"));
            Assert.Equal(new[] { "S4KEPT" }, Names("GetAllSQLInstancesByLocation?location=s4%20room"));
            // instance_id also accepts an instance name in place of a number.
            Assert.Equal("s4 room", Get<SQLInstance>("GetSQLInstance?instance_id=S4KEPT").Location);

            // Reads the Value of each entry of a pick-list operation.
            Func<string, string[]> values = operation => Get<WebValueCollection>(operation).Select(v => v.Value).ToArray();
            Assert.Contains("S4KEPT", values("GetSQLInstanceNames"));
            // Removed instances drop out of the name and location pick lists, even with
            // include_disabled set.
            Assert.DoesNotContain("S4REMOVED", values("GetSQLInstanceNames"));
            Assert.Contains("s4 room", values("GetSQLInstanceLocations?include_disabled=true"));
            Assert.DoesNotContain("s4 hall", values("GetSQLInstanceLocations?include_disabled=true"));
            Assert.Contains("s4 owner", values("GetSQLInstanceOwners?include_disabled=false"));
            // Nothing collected the versions yet: they are the empty entry.
            Assert.Contains("", values("GetSQLInstanceVersions?include_disabled=true&managed=true&discovered=false&ignored=true"));
        }

        [Fact]
        public void AnInstanceWithNothingCollectedHasItsOverviewDashboardEntryAndTags()
        {
            var add = new SQLInstanceAdd { SQLServerName = "S5VIEWED", Owner = "s5 owner", SkipValidation = true, Tags = new Tags { new Tag { Name = "s5 tag" } } };
            // id holds the whole query string, which is appended to each operation below.
            string id = "?instance_id=" + Add(add).UnifiedInstanceID;

            SQLInstanceOverview overview = Get<SQLInstanceOverview>("GetInstanceOverview" + id);
            // With nothing collected, the status description is "Unknown".
            Assert.Equal(new[] { "S5VIEWED", "s5 owner", "Unknown" }, new[] { overview.SQLServerName, overview.Owner, overview.StatusDescription });
            Assert.Empty(Get<SQLInstanceHostCollection>("GetInstanceHosts" + id));
            // With no host, the active host server comes back with ID 0.
            Assert.Equal(0, Get<WebServer>("GetActiveInstanceHostServer" + id).ID);
            Assert.Contains(Get<WebDashboardInstanceCollection>("GetDashboardInstances"), d => d.Name == "S5VIEWED" && d.Owner == "s5 owner");
            Assert.Equal(new[] { "s5 tag" }, Get<WeightedTags>("GetInstanceTags" + id).Select(t => t.Name));
            // The weight is 1 because only this instance carries "s5 tag".
            Assert.Contains(service.Call<WeightedTags>(HttpVerb.GET, "v1/GetTags?addempty=false"), t => t.Name == "s5 tag" && t.Weight == 1);
        }
    }
}

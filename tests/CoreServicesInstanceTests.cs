/*
 * Exercises the CoreServices instance endpoints: bulk creation, with a per-item action reported
 * for each; filtered listing; lookup by tag; and the managed or ignored state that an application
 * keeps per instance. Every test uses instance, tag and application names of its own, so tests
 * that share the service do not see each other's rows. The helpers build the request bodies, and
 * Ids reduces any instance listing to its ids.
 */
using System;
using System.Linq;
using System.Net;
using Melretro.CoreServices.Common.Core;
using Melretro.SQLelements.Common.Rest;
using Melretro.SQLelements.Core.CommonLayer;
using Melretro.Tests.Infrastructure;
using CreateInstance = Melretro.CoreServices.Common.Core.CreateInstance;
using CreateInstanceResults = Melretro.CoreServices.Common.Core.CreateInstanceResults;
using CreateInstances = Melretro.CoreServices.Common.Core.CreateInstances;
using Xunit;

namespace Melretro.Tests
{
    [Collection("CoreServices")]
    public class CoreServicesInstanceTests
    {
        private readonly CoreServicesFixture service;

        public CoreServicesInstanceTests(CoreServicesFixture service)
        {
            this.service = service;
        }

        /// <summary>Each item is "name", "name owner" or "name owner location".</summary>
        private CreateInstanceResults Create(params string[] items)
        {
            var list = new CreateInstances();
            // A null item stays null, so its instance has no name; missing owner or location
            // become null through ElementAtOrDefault.
            list.AddRange(items.Select(n => n?.Split(' ')).Select(n => new CreateInstance { Name = n?[0], UtcFirstSeen = DateTime.UtcNow, Owner = n?.ElementAtOrDefault(1), Location = n?.ElementAtOrDefault(2) }));
            return service.Call<CreateInstanceResults>(HttpVerb.POST, "Instances", list);
        }

        private int[] Ids(string path)
        {
            return service.Call<Instances>(HttpVerb.GET, path).Select(i => i.Id).ToArray();
        }

        private Application Register(string name)
        {
            return service.Call<Application>(HttpVerb.POST, "Applications",
                new CreateApplication { Name = name, Abbreviation = "INST5", Version = "1.0", ServiceBaseUrl = "http://localhost:9/" + name });
        }

        private ApplicationInstances Set(Application app, params SetApplicationInstanceRequest[] requests)
        {
            var list = new SetApplicationInstanceRequests();
            list.AddRange(requests);
            return service.Call<ApplicationInstances>(HttpVerb.POST, "Applications/" + app.Id + "/Instances", list);
        }

        private void Tag(int id, string tag)
        {
            service.Send(HttpVerb.PUT, "Instances/" + id + "/Tags", new Tags { new Tag { Name = tag } });
        }

        [Fact]
        public void InstancesAreCreatedUpperCaseAndAnsweredWithTheirAction()
        {
            var first = Create("i5new-one ann", "I5NEW-TWO");
            // Names are stored upper-cased; an item with no owner gives an empty owner, hence the
            // trailing space.
            Assert.Equal(new[] { "Inserted I5NEW-ONE ann", "Inserted I5NEW-TWO " }, first.Select(r => r.Action + " " + r.Instance.Name + " " + r.Instance.Owner));

            var again = Create("I5NEW-TWO bob", "i5new-one", null);
            // Results come back in request order. Changing the owner counts as Updated, while an
            // item with no owner counts as None and keeps the stored one.
            Assert.Equal(new[] { "Updated", "None" }, again.Take(2).Select(r => r.Action));
            Assert.Equal(new[] { first[1].Instance.Id, first[0].Instance.Id }, again.Take(2).Select(r => r.Instance.Id));
            Assert.Equal("bob ann", again[0].Instance.Owner + " " + again[1].Instance.Owner);
            // An item without a name fails alone, its Action telling why.
            Assert.Null(again[2].Instance);
            Assert.NotEqual("None", again[2].Action);
        }

        [Fact]
        public void InstancesAreListedAndFilteredByNameOwnerAndLocation()
        {
            var ids = Create("I5FILTER-ONE owner5a loc5a", "I5FILTER-TWO owner5a loc5b", "I5FILTER-THREE owner5b loc5b").Select(r => r.Instance.Id).ToArray();

            // Other tests add instances too, so the full list is intersected with this test's ids.
            Assert.Equal(ids, Ids("Instances").Intersect(ids));
            Assert.Equal(new[] { ids[1] }, Ids("Instances/Filtered?name=I5FILTER-TWO"));
            // Filters combine with AND by default: only TWO has both owner5a and loc5b.
            Assert.Equal(new[] { ids[1] }, Ids("Instances/Filtered?owner=owner5a&location=loc5b"));
            // With op=or, ONE matches by name and TWO and THREE by location.
            Assert.Equal(ids, Ids("Instances/Filtered?op=or&name=I5FILTER-ONE&location=loc5b"));
        }

        [Fact]
        public void InstancesAreFoundByTagsAndByOneTag()
        {
            var ids = Create("I5BYTAG-ONE", "I5BYTAG-TWO", "I5BYTAG-THREE").Select(r => r.Instance.Id).ToArray();
            Tag(ids[0], "t5bytag red");
            Tag(ids[1], "t5bytag blue");

            // The list mixes ';' and ',' and ends with a separator, yet yields only the two tagged
            // instances.
            Assert.Equal(ids.Take(2), Ids("Tags/Instances?tags=t5bytag red;t5bytag blue,"));
            Assert.Equal(new[] { ids[0] }, Ids("Tags/t5bytag red/Instances"));
            // With all=true every instance comes back, each marked with whether it carries the
            // tag.
            var all = service.Call<Instances>(HttpVerb.GET, "Tags/t5bytag red/Instances?all=true").Cast<SelectedInstance>();
            Assert.Equal(new[] { true, false, false }, ids.Select(id => all.Single(i => i.Id == id).Selected));
        }

        [Fact]
        public void ApplicationInstancesAreSetManagedOrIgnoredAndListedByState()
        {
            var app = Register("Instances5");
            var ids = Create("I5APP-MANAGED", "I5APP-IGNORED", "I5APP-UNLINKED").Select(r => r.Instance.Id).ToArray();
            string path = "Applications/" + app.Id + "/Instances";

            var set = Set(app, new SetApplicationInstanceManaged { InstanceId = ids[0], IsManaged = true },
                new SetApplicationInstanceIgnored { InstanceId = ids[1], IsIgnored = true }, new SetApplicationInstanceManaged { InstanceId = 987654, IsManaged = true });
            Assert.Equal(new[] { "True False", "False True" }, set.Select(a => a.IsManaged + " " + a.IsIgnored));
            // Without parameters, the listing shows managed instances only.
            Assert.Equal(new[] { ids[0] }, Ids(path));
            Assert.Equal(new[] { ids[1] }, Ids(path + "?isignored=true"));
            Assert.Equal(new[] { ids[2] }, Ids(path + "?ismanaged=false&isignored=false").Intersect(ids));
            // A non-numeric application id is answered with BadRequest.
            Assert.Equal(HttpStatusCode.BadRequest, service.StatusOf(HttpVerb.POST, "Applications/x/Instances", new SetApplicationInstanceRequests()));
        }

        [Fact]
        public void ManagingAnIgnoredInstanceClearsIgnored()
        {
            var app = Register("Ignored5");
            int id = Create("I5APP-REMANAGED")[0].Instance.Id;
            Set(app, new SetApplicationInstanceIgnored { InstanceId = id, IsIgnored = true });

            // Setting managed on an ignored instance clears its ignored flag in the same call.
            Assert.False(Set(app, new SetApplicationInstanceManaged { InstanceId = id, IsManaged = true }).Single().IsIgnored);
        }

        [Fact]
        public void ApplicationInstancesAreListedByTags()
        {
            var app = Register("TaggedInstances5");
            var ids = Create("I5APPTAG-ONE", "I5APPTAG-TWO", "I5APPTAG-OUT").Select(r => r.Instance.Id).ToArray();
            Set(app, new SetApplicationInstanceManaged { InstanceId = ids[0], IsManaged = true }, new SetApplicationInstanceIgnored { InstanceId = ids[1], IsIgnored = true });
            foreach (int id in ids)
            {
                Tag(id, "t5apptag");
            }

            // All three carry the tag, but only the managed and ignored ones are linked to the
            // application; the extra tag name matches nothing and removes nothing.
            Assert.Equal(ids.Take(2), Ids("Applications/" + app.Id + "/Tags/Instances?tags=t5apptag,t5apptag none"));
        }
    }
}

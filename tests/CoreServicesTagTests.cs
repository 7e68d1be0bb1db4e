/*
 * Exercises the CoreServices tag routes: global tags, the tags of one instance, the instances of
 * one tag, and tags seen through an application. Instances created through the Instances helper
 * carry the tags. Results are read back through Weighted as "name weight" strings, where the
 * weight is the number of tagged instances counted. Each test uses its own name prefix, so tags
 * left by other tests are filtered out of its assertions.
 */
using System;
using System.Collections.Generic;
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
    public class CoreServicesTagTests
    {
        private readonly CoreServicesFixture service;

        public CoreServicesTagTests(CoreServicesFixture service)
        {
            this.service = service;
        }

        private static Tags Tags(params string[] names)
        {
            var tags = new Tags();
            tags.AddRange(names.Select(n => new Tag { Name = n }));
            return tags;
        }

        /// <summary>
        /// Creates all the named instances in one POST and returns their ids in the order the
        /// results come back; the tests index those ids as if that order matches the names.
        /// </summary>
        private int[] Instances(params string[] names)
        {
            var list = new CreateInstances();
            list.AddRange(names.Select(n => new CreateInstance { Name = n, UtcFirstSeen = DateTime.UtcNow }));
            return service.Call<CreateInstanceResults>(HttpVerb.POST, "Instances", list).Select(r => r.Instance.Id).ToArray();
        }

        /// <summary>"name weight" of the tags the request answers whose names start with prefix.</summary>
        private string[] Weighted(string path, string prefix)
        {
            // The order of the service's answer is kept, and the expected arrays are in name
            // order.
            return service.Call<WeightedTags>(HttpVerb.GET, path).Where(t => t.Name.StartsWith(prefix)).Select(t => t.Name + " " + t.Weight).ToArray();
        }

        [Fact]
        public void TagsAreAddedRenamedAndDeleted()
        {
            // The service is expected to trim " t5crud trimmed " and skip the empty name, which
            // leaves two tags, each with weight 0 because no instance carries them.
            service.Send(HttpVerb.POST, "Tags", Tags("t5crud added", " t5crud trimmed ", ""));
            Assert.Equal(new[] { "t5crud added 0", "t5crud trimmed 0" }, Weighted("Tags", "t5crud"));

            // Sent without a body, as RestClient sends a PUT without data.
            service.Send(HttpVerb.PUT, "Tags/t5crud added?newname=t5crud renamed");
            // DELETE takes the tags to remove in its body, not in the path.
            service.Send(HttpVerb.DELETE, "Tags", Tags("t5crud trimmed"));
            Assert.Equal(new[] { "t5crud renamed 0" }, Weighted("Tags", "t5crud"));
            // A rename without newname is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, service.StatusOf(HttpVerb.PUT, "Tags/t5crud renamed"));
        }

        [Fact]
        public void RenamingOntoAnExistingTagMergesTheirInstances()
        {
            var ids = Instances("I5MERGE-ONE", "I5MERGE-TWO");
            service.Send(HttpVerb.PUT, "Instances/" + ids[0] + "/Tags", Tags("t5merge old"));
            // TWO carries both tags, so the merge must count it once: ONE plus TWO gives "t5merge
            // new 2", not 3.
            service.Send(HttpVerb.PUT, "Instances/" + ids[1] + "/Tags", Tags("t5merge old", "t5merge new"));

            service.Send(HttpVerb.PUT, "Tags/t5merge old?newname=t5merge new");

            Assert.Equal(new[] { "t5merge new 2" }, Weighted("Tags", "t5merge"));
        }

        [Fact]
        public void InstanceTagsAreUpdatedAddedAndDeleted()
        {
            string path = "Instances/" + Instances("I5TAGGED")[0] + "/Tags";

            // Without an action the tags are updated: these become the instance's tags.
            Assert.Equal("success", service.Call<string>(HttpVerb.PUT, path, Tags("t5inst a", "t5inst b")));
            // "add" keeps the instance's tags a and b and adds c.
            service.Send(HttpVerb.PUT, path + "?action=add", Tags("t5inst c"));
            // "delete" removes only the named tag, leaving b and c.
            service.Send(HttpVerb.PUT, path + "?action=delete", Tags("t5inst a"));
            // Weights are read through the application route with "*" as the application; each tag
            // has weight 1 because only this instance carries it.
            Assert.Equal(new[] { "t5inst b 1", "t5inst c 1" }, Weighted("Applications/*/" + path, "t5inst"));
            // Without an action the list replaces the tags: b and c go and only d stays.
            service.Send(HttpVerb.PUT, path, Tags("t5inst d"));
            Assert.Equal(new[] { "t5inst d 1" }, Weighted("Applications/*/" + path, "t5inst"));

            // An action the service does not know is answered with 501, not ignored.
            Assert.Equal(HttpStatusCode.NotImplemented, service.StatusOf(HttpVerb.PUT, path + "?action=move", Tags("t5inst d")));
            // A delete is refused with 403 when any named tag is not on the instance, even though
            // "t5inst d" is.
            Assert.Equal(HttpStatusCode.Forbidden, service.StatusOf(HttpVerb.PUT, path + "?action=delete", Tags("t5inst d", "t5inst none")));
            // The action is named as documented, with a capital.
            Assert.Equal(HttpStatusCode.Forbidden, service.StatusOf(HttpVerb.PUT, path + "?action=Delete", Tags("t5inst none")));
        }

        [Fact]
        public void TagInstancesAreSetByIdsAndNames()
        {
            var ids = Instances("I5MEMBER-ONE", "I5MEMBER-TWO", "I5MEMBER-THREE");
            string path = "Tags/t5members/Instances";

            // The instance is chosen by id and by names together. "i5member-two" still matches
            // I5MEMBER-TWO, so names are expected to match whatever their case. I5MEMBER-NONE,
            // which no instance has, is expected to be ignored rather than refused.
            service.Send(HttpVerb.PUT, path, new SetInstances { Ids = new IntIds { ids[0] }, Names = new List<string> { "i5member-two", "I5MEMBER-NONE" } });
            Assert.Equal(ids.Take(2), service.Call<Instances>(HttpVerb.GET, path).Select(i => i.Id));
            // The set replaces the tag's instances: ids[0] and ids[1] drop out and only ids[2]
            // stays.
            service.Send(HttpVerb.PUT, path, new SetInstances { Names = new List<string> { "I5MEMBER-THREE" } });
            Assert.Equal(new[] { ids[2] }, service.Call<Instances>(HttpVerb.GET, path).Select(i => i.Id));
        }

        /// <summary>
        /// An application managing A (tags x, y), B (y) and an untagged instance, and ignoring one
        /// tagged x; the ids in that order.
        /// </summary>
        private (string Path, int[] Ids) TaggedApplication(string name)
        {
            var app = service.Call<Application>(HttpVerb.POST, "Applications",
                new CreateApplication { Name = name, Abbreviation = "TAG5", Version = "1.0", ServiceBaseUrl = "http://localhost:9/" + name });
            var ids = Instances(name + "-A", name + "-B", name + "-UNTAGGED", name + "-IGNORED");
            // One POST holds both kinds of request: the fourth instance is ignored and the first
            // three are managed.
            var requests = new SetApplicationInstanceRequests { new SetApplicationInstanceIgnored { InstanceId = ids[3], IsIgnored = true } };
            requests.AddRange(ids.Take(3).Select(id => new SetApplicationInstanceManaged { InstanceId = id, IsManaged = true }));
            service.Send(HttpVerb.POST, "Applications/" + app.Id + "/Instances", requests);
            service.Send(HttpVerb.PUT, "Instances/" + ids[0] + "/Tags", Tags("t5app x", "t5app y"));
            service.Send(HttpVerb.PUT, "Instances/" + ids[1] + "/Tags", Tags("t5app y"));
            service.Send(HttpVerb.PUT, "Instances/" + ids[3] + "/Tags", Tags("t5app x"));
            // The path and ids are returned together so tests can build routes under the
            // application and map instance ids back to positions 0 to 3.
            return ("Applications/" + app.Id, ids);
        }

        [Fact]
        public void ApplicationTagsAreWeightedByItsManagedInstances()
        {
            var app = TaggedApplication("I5WEIGHTS");

            // Only managed instances count. x is on A and on the ignored instance, giving weight
            // 1; y is on A and B, giving weight 2.
            Assert.Equal(new[] { "t5app x 1", "t5app y 2" }, Weighted(app.Path + "/Tags", "t5app"));
            // The route under one instance reports the application's weights: y is 2 there
            // although A carries it once.
            Assert.Equal(new[] { "t5app x 1", "t5app y 2" }, Weighted(app.Path + "/Instances/" + app.Ids[0] + "/Tags", "t5app"));
        }

        [Fact]
        public void ApplicationTagMembersAreGroupedByTagUntaggedFirst()
        {
            var app = TaggedApplication("I5MEMBERS");
            // Each group becomes "name:positions", with instance ids mapped back to their index in
            // the ids, so B shows as 1; the group of untagged instances has an empty name.
            Func<GetTagMembers, string[]> members = request => service.Call<TagMembersList>(HttpVerb.POST, app.Path + "/Tags/Instances", request)
                .Select(m => m.Name + ":" + string.Join(",", m.Instances.Select(id => Array.IndexOf(app.Ids, id)))).ToArray();

            // The untagged group comes first, holding only UNTAGGED (2); the ignored instance
            // appears in no group.
            Assert.Equal(new[] { ":2", "t5app x:0", "t5app y:0,1" }, members(new GetTagMembers { IncludeUntagged = true }));
            // Top = 1 keeps only the tag with the most instances, y with two, over x with one.
            Assert.Equal(new[] { "t5app y:0,1" }, members(new GetTagMembers { Top = 1 }));
            // Filtering by tags gives only x; the empty name in the list does not add the untagged
            // group.
            Assert.Equal(new[] { "t5app x:0" }, members(new GetTagMembers { Tags = new List<string> { "t5app x", "" } }));
        }

        [Fact]
        public void ApplicationCountsItsManagedInstancesWithoutTag()
        {
            // "$" selects instances without a tag, and q=count asks for their number. Only
            // UNTAGGED qualifies, so the count is 1.
            Assert.Equal(1, service.Call<int>(HttpVerb.GET, TaggedApplication("I5COUNT").Path + "/Tags/$/Instances?q=count"));
        }
    }
}

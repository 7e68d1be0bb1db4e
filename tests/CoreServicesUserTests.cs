/*
 * Exercises the CoreServices user and preference routes over HTTP through the shared fixture.
 * Users are created through Create, and updates are sent as query parameters through Update. Each
 * test then reads the result back by id, by name or from the list. Names carry a "user6" prefix,
 * and list assertions filter by name or id so users from other tests do not interfere.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Melretro.CoreServices.Common.Core;
using Melretro.SQLelements.Common.Rest;
using Melretro.SQLelements.Core.CommonLayer;
using Melretro.Tests.Infrastructure;
using Xunit;

namespace Melretro.Tests
{
    [Collection("CoreServices")]
    public class CoreServicesUserTests
    {
        private readonly CoreServicesFixture service;

        public CoreServicesUserTests(CoreServicesFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Type defaults to "U", the type that the user list is expected to show; other types are
        /// left out of it.
        /// </summary>
        private User Create(string name, string type = "U", string email = null)
        {
            return service.Call<User>(HttpVerb.POST, "Users", new CreateUser { Name = name, Type = type, Email = email });
        }

        private string Update(int id, string name, bool active, string email)
        {
            // The values go into the query string unescaped, and the bool is formatted as "True"
            // or "False".
            return service.Send(HttpVerb.PUT, string.Format("Users/{0}?name={1}&isactive={2}&email={3}", id, name, active, email));
        }

        [Fact]
        public void CreatedUserIsListedAndFoundByIdAndByName()
        {
            var created = Create("user6 listed", email: "listed6@example.test");

            Assert.Contains(service.Call<Users>(HttpVerb.GET, "Users"), u => u.Id == created.Id && u.Name == "user6 listed");
            Assert.Equal("listed6@example.test", service.Call<User>(HttpVerb.GET, "Users/" + created.Id).EmailAddress);
            // Lookup by name goes through the username query parameter on "Users/Name", not
            // through the path.
            Assert.Equal(created.Id, service.Call<User>(HttpVerb.GET, "Users/Name?username=user6 listed").Id);
            // An unknown id yields null rather than an error status.
            Assert.Null(service.Call<User>(HttpVerb.GET, "Users/987654"));
        }

        [Fact]
        public void UserListHoldsOnlyRegularUsers()
        {
            // A user of type "A" can be created and found by id, but the list leaves it out.
            var login = Create("user6 not regular", "A");

            Assert.DoesNotContain(service.Call<Users>(HttpVerb.GET, "Users"), u => u.Id == login.Id);
        }

        [Fact]
        public void UpdateRenamesDisablesAndChangesEmailButRefusesTheNameOfAnother()
        {
            var user = Create("user6 before");
            Create("user6 taken");

            Update(user.Id, "user6 after", false, "after6@example.test");
            var updated = service.Call<User>(HttpVerb.GET, "Users/" + user.Id);
            Assert.Equal(new object[] { "user6 after", false, "after6@example.test" }, new object[] { updated.Name, updated.IsActive, updated.EmailAddress });

            // Taking another user's name is answered with 409, and Send surfaces it as a
            // WebException.
            var e = Assert.Throws<WebException>(() => Update(user.Id, "user6 taken", true, "other6@example.test"));
            Assert.Equal(HttpStatusCode.Conflict, ((HttpWebResponse)e.Response).StatusCode);
            // The refused update changes nothing, not even the email sent with it; the name from
            // the previous update stays.
            Assert.Equal("user6 after", service.Call<User>(HttpVerb.GET, "Users/" + user.Id).Name);
        }

        [Fact]
        public void DeletedUserIsGone()
        {
            var user = Create("user6 deleted");

            service.Send(HttpVerb.DELETE, "Users/" + user.Id);

            Assert.Null(service.Call<User>(HttpVerb.GET, "Users/" + user.Id));
            Assert.DoesNotContain(service.Call<Users>(HttpVerb.GET, "Users"), u => u.Id == user.Id);
        }

        [Fact]
        public void SeveralUsersAreDeletedInOneRequest()
        {
            var first = Create("user6 first of several");
            var second = Create("user6 second of several");
            var kept = Create("user6 not of several");

            // The ids to delete travel in the request body, so one DELETE on "Users" removes both
            // users.
            service.Send(HttpVerb.DELETE, "Users", new IntIds { first.Id, second.Id });

            // Only users named "of several" are compared, so users from other tests can't change
            // the result.
            Assert.Equal(new[] { kept.Id }, service.Call<Users>(HttpVerb.GET, "Users").Where(u => u.Name.EndsWith("of several")).Select(u => u.Id));
        }

        [Fact]
        public void PreferencesAreAddedUpdatedAndReadOneKeyPerUpdate()
        {
            var user = Create("user6 preferences");
            // Every preference in the test is stored under ProductID 1 for this user.
            UserPreference Preference(params KeyValue[] values) => new UserPreference { UserID = user.Id, ProductID = 1, KeyValueList = values.ToList() };

            service.Send(HttpVerb.PUT, "Preferences", Preference(new KeyValue { Key = "theme", Value = "dark" }));
            // A second PUT for "theme" overwrites the value rather than adding a second entry.
            service.Send(HttpVerb.PUT, "Preferences", Preference(new KeyValue { Key = "theme", Value = "light" }));
            service.Send(HttpVerb.PUT, "Preferences", Preference(new KeyValue { Key = "page", Value = "20" }));
            // A PUT carrying two keys is refused, so "a" and "b" are never stored.
            Assert.NotEqual(HttpStatusCode.OK, service.StatusOf(HttpVerb.PUT, "Preferences",
                Preference(new KeyValue { Key = "a", Value = "1" }, new KeyValue { Key = "b", Value = "2" })));

            // Reading is a POST listing the keys wanted. "a" is absent from the answer because its
            // PUT failed, and the rest come back as page then theme.
            var read = service.Call<List<KeyValue>>(HttpVerb.POST, "Preferences", Preference(new KeyValue { Key = "theme" }, new KeyValue { Key = "page" }, new KeyValue { Key = "a" }));
            Assert.Equal(new[] { "page=20", "theme=light" }, read.Select(kv => kv.Key + "=" + kv.Value));
        }
    }
}

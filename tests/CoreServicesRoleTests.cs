/*
 * Exercises the CoreServices REST routes for application roles and application membership over
 * HTTP, through the shared fixture. Each test registers its own application first. Roles and
 * members are then addressed under "Applications/{id}". Roles are referred to by name when a user
 * joins or gains or loses roles, so the roles must exist before the membership calls.
 */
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
    public class CoreServicesRoleTests
    {
        private readonly CoreServicesFixture service;

        public CoreServicesRoleTests(CoreServicesFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Every application gets the same abbreviation, and its name is used in the base URL, so
        /// each test must pass a name that no other test uses.
        /// </summary>
        private Application Register(string name)
        {
            return service.Call<Application>(HttpVerb.POST, "Applications",
                new CreateApplication { Name = name, Abbreviation = "ROLE6", Version = "1.0", ServiceBaseUrl = "http://localhost:9/" + name });
        }

        [Fact]
        public void RolesAreCreatedListedFoundUpdatedAndDeleted()
        {
            var app = Register("Roles6");
            string roles = "Applications/" + app.Id + "/Roles";

            var viewer = service.Call<ApplicationRole>(HttpVerb.POST, roles, new CreateApplicationRole { Name = "viewer", Description = "Views" });
            service.Call<ApplicationRole>(HttpVerb.POST, roles, new CreateApplicationRole { Name = "editor", Description = "Edits" });
            // "editor" was created after "viewer" yet comes first, so the list is expected in name
            // order, not in order of creation.
            Assert.Equal(new[] { "editor", "viewer" }, service.Call<Roles>(HttpVerb.GET, roles).Select(r => r.Name));

            // Only the description is sent, and the name still reads "viewer" afterwards, so an
            // update leaves fields it does not send unchanged.
            var updated = service.Call<ApplicationRole>(HttpVerb.PUT, roles + "/" + viewer.RoleId, new UpdateApplicationRole { Description = "Sees" });
            // The name comes from the PUT's answer and the description from a fresh GET, so both
            // the answer and the stored role are checked in one assertion.
            Assert.Equal("viewer Sees", updated.Name + " " + service.Call<ApplicationRole>(HttpVerb.GET, roles + "/" + viewer.RoleId).Description);

            service.Send(HttpVerb.DELETE, roles + "/" + viewer.RoleId);
            Assert.Equal(HttpStatusCode.NotFound, service.StatusOf(HttpVerb.GET, roles + "/" + viewer.RoleId));
            // Roles under an application id that does not exist are answered with 404, not
            // created.
            Assert.Equal(HttpStatusCode.NotFound, service.StatusOf(HttpVerb.POST, "Applications/987654/Roles", new CreateApplicationRole { Name = "x" }));
        }

        [Fact]
        public void UserJoinsApplicationWithRolesGainsMoreAndLosesSome()
        {
            var app = Register("Members6");
            string users = "Applications/" + app.Id + "/Users";
            foreach (string role in new[] { "viewer", "editor", "owner" })
            {
                service.Send(HttpVerb.POST, "Applications/" + app.Id + "/Roles", new CreateApplicationRole { Name = role, Description = role });
            }
            var user = service.Call<User>(HttpVerb.POST, "Users", new CreateUser { Name = "member6", Type = "U" });

            // Joining already assigns the listed roles, so the answer holds only "viewer" of the
            // three roles the application defines.
            var member = service.Call<ApplicationUser>(HttpVerb.POST, users, new CreateApplicationUser { UserId = user.Id, Roles = { "viewer" } });
            Assert.Equal(new[] { "viewer" }, member.Roles.Select(r => r.Name));
            // An unknown user id is refused with 400, unlike the 404 for an unknown application.
            Assert.Equal(HttpStatusCode.BadRequest, service.StatusOf(HttpVerb.POST, users, new CreateApplicationUser { UserId = 987654, Roles = { "viewer" } }));

            // POST on the member's Roles adds to the roles it has, giving two roles listed in name
            // order.
            var more = service.Call<ApplicationUser>(HttpVerb.POST, users + "/" + user.Id + "/Roles", new Roles { new Role { Name = "editor" } });
            Assert.Equal(new[] { "editor", "viewer" }, more.Roles.Select(r => r.Name));
            // Single also proves the membership is listed once, even though roles were added to it
            // afterwards.
            Assert.Equal(user.Id, service.Call<ApplicationUsers>(HttpVerb.GET, users).Single().User.Id);
            Assert.Equal(2, service.Call<ApplicationUser>(HttpVerb.GET, users + "/" + user.Id).Roles.Count);
            // The member can be looked up by user name through the query string as well as by id.
            Assert.Equal(user.Id, service.Call<ApplicationUser>(HttpVerb.GET, users + "/Name?username=member6").User.Id);

            // DELETE with a body removes only the roles it names; "editor" stays.
            var fewer = service.Call<ApplicationUser>(HttpVerb.DELETE, users + "/" + user.Id + "/Roles", new Roles { new Role { Name = "viewer" } });
            Assert.Equal(new[] { "editor" }, fewer.Roles.Select(r => r.Name));
        }
    }
}

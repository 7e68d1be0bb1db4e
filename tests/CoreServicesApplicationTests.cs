/*
 * Drives the CoreServices REST application endpoints through CoreServicesFixture. They cover the
 * program's own registration at start, a repeat registration under the same name updating the
 * existing record, lookup by id and by service URL, and deletion. Each test registers applications
 * under names of its own. Register fixes the abbreviation at "TEST", so these entries never match
 * the "SQLcs" entry that the first test looks up.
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
    public class CoreServicesApplicationTests
    {
        private readonly CoreServicesFixture service;

        public CoreServicesApplicationTests(CoreServicesFixture service)
        {
            this.service = service;
        }

        private Application Register(string name, string version, string url)
        {
            return service.Call<Application>(HttpVerb.POST, "Applications",
                new CreateApplication { Name = name, Abbreviation = "TEST", Version = version, ServiceBaseUrl = url });
        }

        [Fact]
        public void ProgramRegistersItselfAtStart()
        {
            // The program's own entry is found by its abbreviation; Single fails if it registered
            // twice.
            var own = service.Call<ApplicationCollection>(HttpVerb.GET, "Applications").Single(a => a.Abbreviation == "SQLcs");

            Assert.Equal("EvbeRen", own.Name);
            // The stored URL is the fixture's base URL without its trailing slash.
            Assert.Equal(service.BaseUrl.TrimEnd('/'), own.ServiceBaseUrl);
        }

        [Fact]
        public void RegisteringAgainUpdatesVersionAndUrlOfTheSameApplication()
        {
            var first = Register("Registered twice", "1.0.0.0", "http://localhost:9301/First");
            var second = Register("Registered twice", "1.1.0.0", "http://localhost:9302/Second");

            // The second registration updates the first record instead of inserting one, and the
            // listing then shows the newer version and URL.
            Assert.Equal(first.Id, second.Id);
            var listed = service.Call<ApplicationCollection>(HttpVerb.GET, "Applications").Single(a => a.Name == "Registered twice");
            Assert.Equal("1.1.0.0", listed.Version);
            Assert.Equal("http://localhost:9302/Second", listed.ServiceBaseUrl);
        }

        [Fact]
        public void ApplicationIsFoundByIdAndByServiceUrl()
        {
            var created = Register("Found by id and url", "2.0.0.0", "http://localhost:9303/Found");

            Assert.Equal("Found by id and url", service.Call<Application>(HttpVerb.GET, "Applications/" + created.Id).Name);
            Assert.Equal(created.Id, service.Call<Application>(HttpVerb.GET, "Applications/Url?servicebaseurl=http://localhost:9303/Found").Id);
            // A path segment that is not a number is answered with BadRequest, not NotFound.
            Assert.Equal(HttpStatusCode.BadRequest, service.StatusOf(HttpVerb.GET, "Applications/first"));
        }

        [Fact]
        public void DeletedApplicationIsGoneAndDeletingItAgainAnswersNotFound()
        {
            var created = Register("Deleted", "3.0.0.0", "http://localhost:9304/Deleted");

            service.Send(HttpVerb.DELETE, "Applications/" + created.Id);

            Assert.Equal(HttpStatusCode.NotFound, service.StatusOf(HttpVerb.GET, "Applications/" + created.Id));
            // A second delete of the same id answers NotFound rather than succeeding again.
            Assert.Equal(HttpStatusCode.NotFound, service.StatusOf(HttpVerb.DELETE, "Applications/" + created.Id));
            Assert.DoesNotContain(service.Call<ApplicationCollection>(HttpVerb.GET, "Applications"), a => a.Id == created.Id);
        }
    }
}

/*
 * Checks that the Status route of a freshly created repository reports that the service can run,
 * lists no service statuses and gives the same version as the Version route.
 */
using Melretro.CoreServices.Common.Core;
using Melretro.SQLelements.Common.Rest;
using Melretro.Tests.Infrastructure;
using Xunit;

namespace Melretro.Tests
{
    [Collection("CoreServices")]
    public class CoreServicesStatusTests
    {
        private readonly CoreServicesFixture service;

        public CoreServicesStatusTests(CoreServicesFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void StatusReportsTheCreatedRepositoryReady()
        {
            var status = service.Call<GetServiceStatusResponse>(HttpVerb.GET, "Status");

            Assert.True(status.CanRun);
            Assert.Empty(status.ServiceStatuses);
            // The Version route is the reference, so the test holds for any version number.
            Assert.Equal(service.Call<string>(HttpVerb.GET, "Version"), status.Version);
        }
    }
}

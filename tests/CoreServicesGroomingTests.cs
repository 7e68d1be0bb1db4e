/*
 * Checks that the repository's grooming procedure purges users deleted long enough ago together
 * with their preferences, and leaves more recent deletions in place.
 */
using System.Collections.Generic;
using System.Data;
using Melretro.CoreServices.Common.Core;
using Melretro.SQLelements.Common.Rest;
using Melretro.CoreServices.Repository.Helpers;
using Melretro.CoreServices.Repository.SqlServer;
using Melretro.SQLelements.Core.CommonLayer;
using Melretro.Tests.Infrastructure;
using Xunit;

namespace Melretro.Tests
{
    [Collection("CoreServices")]
    public class CoreServicesGroomingTests
    {
        private readonly CoreServicesFixture service;

        public CoreServicesGroomingTests(CoreServicesFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// The daily grooming runs Common.p_GroomRepository as RepositoryHelper.GroomRepository does; it
        /// purges users deleted longer than 30 days ago, with their preferences, and keeps newer ones.
        /// </summary>
        [Fact]
        public void GroomingPurgesUsersDeletedLongAgoWithTheirPreferences()
        {
            var info = new SqlServerConnectionInfo(service.Sql.InstanceName, "MelretroCoreRepository", "sa", service.Sql.SaPassword);
            // Creates a user with one preference, deletes it through the API, and then sets
            // UTCDeleted back by the given number of days, since the API stamps the deletion with
            // the current time.
            User Deleted(string name, int daysAgo)
            {
                var user = service.Call<User>(HttpVerb.POST, "Users", new CreateUser { Name = name, Type = "U" });
                service.Send(HttpVerb.PUT, "Preferences", new UserPreference { UserID = user.Id, ProductID = 1, KeyValueList = new List<KeyValue> { new KeyValue { Key = "k", Value = "v" } } });
                service.Send(HttpVerb.DELETE, "Users/" + user.Id);
                SqlServerHelper.ExecuteNonQuery(info, "UPDATE Common.Users SET UTCDeleted = DATEADD(day, -@Days, GETUTCDATE()) WHERE ID = @ID",
                    SqlServerHelper.NewParameter("@Days", SqlDbType.Int, daysAgo), SqlServerHelper.NewParameter("@ID", SqlDbType.Int, user.Id));
                return user;
            }
            // Counts the user's row plus its preference rows: 2 while both remain, 0 once grooming
            // has purged them.
            int Rows(User user) => (int)SqlServerHelper.ExecuteScalar(info, "SELECT (SELECT COUNT(*) FROM Common.Users WHERE ID = @ID) + (SELECT COUNT(*) FROM Common.UserPreferences WHERE UserID = @ID)",
                SqlServerHelper.NewParameter("@ID", SqlDbType.Int, user.Id));
            // 31 and 29 days fall either side of the 30-day limit, so one user is purged and the
            // other kept.
            var old = Deleted("groomed6", 31);
            var recent = Deleted("kept6", 29);

            using (var connection = SqlServerHelper.OpenConnection(info))
            {
                // Calls the procedure directly with no parameters rather than waiting for the
                // daily run.
                SqlServerHelper.ExecuteNonQueryStoredProc(connection, "Common.p_GroomRepository", new System.Data.SqlClient.SqlParameter[] { });
            }

            Assert.Equal(0, Rows(old));
            Assert.Equal(2, Rows(recent));
        }
    }
}

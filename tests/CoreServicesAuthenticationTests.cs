/*
 * Checks basic authentication on CoreServices with SQL Server logins. SqlLoginUser creates the
 * login, a type "S" repository user and that user's roles in the program's own application.
 * Authenticating with emit_token returns a signed authorization header, and the test then reuses
 * that header in place of the password. Refusals come back as HTTP status codes, which StatusAs
 * turns into return values.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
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
    public class CoreServicesAuthenticationTests
    {
        private const string RoleClaim = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role";
        private readonly CoreServicesFixture service;

        public CoreServicesAuthenticationTests(CoreServicesFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Base64 of "user:password" in ASCII, after the "Basic " scheme.
        /// </summary>
        private static string Basic(string user, string password)
        {
            return "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(user + ":" + password));
        }

        /// <summary>
        /// A successful GET counts as OK. A WebException that carries an HTTP response yields that
        /// response's status; any other failure propagates and fails the test.
        /// </summary>
        private HttpStatusCode StatusAs(string authorization)
        {
            try
            {
                service.SendAs(authorization, HttpVerb.GET, "authenticate/basic/");
                return HttpStatusCode.OK;
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                return ((HttpWebResponse)e.Response).StatusCode;
            }
        }

        /// <summary>A repository user of type S for a new SQL Server login, holding these roles in CoreServices' application.</summary>
        private User SqlLoginUser(string name, string password, params string[] roles)
        {
            // The login must exist on the server before the user can authenticate with it; names
            // are formatted straight into the T-SQL.
            SqlServerHelper.ExecuteNonQuery(new SqlServerConnectionInfo(service.Sql.InstanceName, "master", "sa", service.Sql.SaPassword),
                string.Format("CREATE LOGIN [{0}] WITH PASSWORD = '{1}'", name, password));
            var user = service.Call<User>(HttpVerb.POST, "Users", new CreateUser { Name = name, Type = "S", Email = name + "@example.test" });
            int own = service.Call<ApplicationCollection>(HttpVerb.GET, "Applications").Single(a => a.Abbreviation == "SQLcs").Id;
            // Grants the roles on the application whose abbreviation is "SQLcs"; passing no roles
            // still links the user, which gives the Forbidden case.
            service.Send(HttpVerb.POST, "Applications/" + own + "/Users", new CreateApplicationUser { UserId = user.Id, Roles = roles.ToList() });
            return user;
        }

        [Fact]
        public void SqlLoginGetsItsSignedTokenWhichThenAuthenticates()
        {
            var user = SqlLoginUser("login6", "Login6-secret", "user");

            var token = CoreServicesFixture.Read<AuthenticatedUser>(service.SendAs(Basic("login6", "Login6-secret"), HttpVerb.GET, "authenticate/basic/?emit_token=true"));

            Assert.Equal(user.Id, token.User.Id);
            var claims = token.ApplicationClaims.Single().Claims;
            Assert.Contains(claims, c => c.ClaimType == RoleClaim && c.Resource == "user");
            // The token carries a claim whose resource is the user's email as created above.
            Assert.Contains(claims, c => c.Resource == "login6@example.test");
            Assert.Equal("login6", CoreServicesFixture.Read<AuthenticatedUser>(service.SendAs(token.AuthorizationHeader, HttpVerb.GET, "authenticate/basic/")).User.Name);
        }

        [Fact]
        public void WrongPasswordBadSignatureAndAUserWithoutRolesAreRefused()
        {
            SqlLoginUser("refused6", "Refused6-secret", "user");
            SqlLoginUser("noroles6", "Noroles6-secret");
            string header = CoreServicesFixture.Read<AuthenticatedUser>(service.SendAs(Basic("refused6", "Refused6-secret"), HttpVerb.GET, "authenticate/basic/?emit_token=true")).AuthorizationHeader;

            Assert.NotEqual(HttpStatusCode.OK, StatusAs(Basic("refused6", "wrong")));
            // Overwrites the header's last four characters, so the token no longer matches its
            // signature.
            Assert.Equal(HttpStatusCode.Unauthorized, StatusAs(header.Substring(0, header.Length - 4) + "AAA="));
            // An unknown login is refused as Unauthorized, while a known login with no roles gets
            // Forbidden.
            Assert.Equal(HttpStatusCode.Unauthorized, StatusAs(Basic("nobody6", "Refused6-secret")));
            Assert.Equal(HttpStatusCode.Forbidden, StatusAs(Basic("noroles6", "Noroles6-secret")));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.Net;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Web;
using Melretro.CoreServices.Common;
using Melretro.CoreServices.Common.Authentication;
using Melretro.CoreServices.Common.Core;
using Melretro.CoreServices.Helpers;

namespace Melretro.CoreServices.Authentication
{
    /// <summary>
    /// Turns the UserPrincipal that CustomAuthenticationManager left in the message properties
    /// into the claims of the call: its identity, its user id and email, and one role claim for
    /// each of its roles and of the roles its user holds in CoreServices' own application.
    /// CustomAuthorizationManager admits calls that hold a role claim.
    /// </summary>
    public class CustomAuthorizationPolicy : IAuthorizationPolicy
    {
        private readonly string _id;

        public CustomAuthorizationPolicy()
        {
            _id = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Returns the UserPrincipal of the current call, or null when the call has none.
        /// </summary>
        public static UserPrincipal GetCurrentUser()
        {
            try
            {
                object o = null;
                if (OperationContext.Current.IncomingMessageProperties.TryGetValue("Principal", out o))
                    return o as UserPrincipal;
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// WCF may call this twice for one message; the claims are added once.
        /// </summary>
        public bool Evaluate(EvaluationContext evaluationContext, ref object state)
        {
            if (state == null)
            {
                state = new CustomAuthState();
            }
            CustomAuthState customState = (CustomAuthState)state;
            if (customState.ClaimsAdded)
            {
                return true;
            }

            UserPrincipal principal = GetCurrentUser();
            if (principal == null)
            {
                UserNotAuthorized();
            }

            evaluationContext.Properties["Principal"] = principal;
            evaluationContext.Properties["Identities"] = new List<IIdentity> { principal.Identity };

            customState.ClaimsAdded = true;
            evaluationContext.AddClaimSet(this, new UserClaimSet(principal, Issuer, GetClaims(principal)));
            return true;
        }

        private static void UserNotAuthorized()
        {
            WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Forbidden;
            WebOperationContext.Current.OutgoingResponse.StatusDescription = "User is not authorized to logon.";
            throw new WebFaultException(HttpStatusCode.Forbidden);
        }

        private static List<Claim> GetClaims(UserPrincipal principal)
        {
            var claims = new List<Claim> { new Claim(ClaimTypes.NameIdentifier, principal.Identity.Name, Rights.Identity) };
            var roles = new List<string>(principal.Roles);
            if (principal.User != null)
            {
                claims.Add(new Claim(ClaimTypes.PPID, principal.User.Id.ToString(), Rights.PossessProperty));
                if (!string.IsNullOrEmpty(principal.User.EmailAddress))
                {
                    claims.Add(new Claim(ClaimTypes.Email, principal.User.EmailAddress, Rights.PossessProperty));
                }
                ApplicationUser member = RepositoryHelper.GetApplicationUser(Constants.CoreServicesApplicationID, principal.User.Id);
                if (member != null)
                {
                    roles.AddRange(member.Roles.Select(r => r.Name));
                }
            }
            foreach (string role in roles.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                claims.Add(new Claim(RepositoryHelper.DefaultRoleClaimType, role, Rights.PossessProperty));
            }
            return claims;
        }

        public ClaimSet Issuer => ClaimSet.System;

        public string Id => _id;

        /// <summary>
        /// Shared across the calls WCF makes for one message.
        /// </summary>
        private class CustomAuthState
        {
            public bool ClaimsAdded { get; set; }
        }
    }
}

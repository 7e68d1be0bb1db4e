/*
 * Builds an AuthenticatedUser describing the caller of the current WCF operation and signs it.
 * GetUserToken takes the first UserClaimSet among the claim sets of the operation's authorization
 * context, which CustomAuthenticationManager's UserPrincipal objects lead to. It copies that set's
 * user and each of its claims into one UserApplication under the core services application id.
 * Each role of a wrapped SimplePrincipal is appended as a group claim. The serialized claims are
 * then signed with the configured token signing key, and the authorization header string is added
 * only when emit_token converts to true.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using Melretro.CoreServices.Helpers;
using Melretro.CoreServices.Common.Core;
using Melretro.CoreServices.Common.Authentication;
using Melretro.CoreServices.Common.Extensions;
using System.IdentityModel.Tokens;
using Melretro.CoreServices.Common;
using System.Text;
using StringExtensions = Melretro.CoreServices.Common.Extensions.StringExtensions;
using TracerX;

namespace Melretro.CoreServices.Authentication
{
    /// <summary>
    /// PerCall gives each request a fresh instance, so only the static logger outlives a call;
    /// Required means the host must run with ASP.NET compatibility enabled or the service will not
    /// activate.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true, InstanceContextMode = InstanceContextMode.PerCall)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Required)]
    class Authenticate : IAuthenticate
    {
        private static readonly Logger LogX = Logger.GetLogger("Authenticate");
        
        public AuthenticatedUser GetUserToken(string emit_token)
        {
            bool includeHeader = emit_token.ToBool();
            
            AuthorizationContext operationAuhtorizationContext = OperationContext.Current.ServiceSecurityContext.AuthorizationContext;
            UserClaimSet userClaimSet = null;

            // The loop stops at the first UserClaimSet found, so if several are present only that
            // one contributes the user and claims.
            foreach (ClaimSet claimSet in operationAuhtorizationContext.ClaimSets)
            {                
                userClaimSet = claimSet as UserClaimSet;              

                if (userClaimSet != null)
                    break;
            }

            // A request whose authorization context carries no UserClaimSet gets a fault instead
            // of an empty user.
            if (userClaimSet == null)
            {
                throw new SecurityTokenValidationException("Authentication token is invalid");
            }


            AuthenticatedUser activeUserApplication = new AuthenticatedUser();
            UserPrincipal principle = userClaimSet.Principal;
            activeUserApplication.User = principle.User;


            UserApplication appl = new UserApplication();

            appl.ApplicationId = Common.Constants.CoreServicesApplicationID;

            foreach (Claim claim in userClaimSet)
            {
                var claimObject = new UserApplicationClaim();

                claimObject.ClaimType = claim.ClaimType;
                claimObject.Resource = claim.Resource.ToString();
                claimObject.Right = claim.Right;

                appl.Claims.Add(claimObject);
            }

            // Only a SimplePrincipal carries Roles, so a Windows principal wrapped by
            // NativeAuthentication adds no group claims here.
            SimplePrincipal simpleUser = principle.WrappedPrincipal as SimplePrincipal;
            if (simpleUser != null)
            {
                foreach (var role in simpleUser.Roles)
                {
                    var group = new UserApplicationClaim();

                    group.ClaimType = RepositoryHelper.DefaultGroupClaimType;
                    group.Resource = role;
                    group.Right = Rights.PossessProperty;

                    appl.Claims.Add(group);
                }
            }



            activeUserApplication.ApplicationClaims.Add(appl);

            // The signature is computed after every claim has been added; a claim added after this
            // point would not be covered by HeaderSignature.
            string tokeSigningKey = EncryptionHelper.QuickDecrypt(Properties.Settings.Default.TokenSigningKey);
            activeUserApplication.HeaderSignature = activeUserApplication.GetSerializedClaimsSignature(Encoding.ASCII.GetBytes(tokeSigningKey));
            if (includeHeader)
            {
                activeUserApplication.AuthorizationHeader = activeUserApplication.GetAuthorizationHeader();
            }

            return activeUserApplication;

        }

    }
}

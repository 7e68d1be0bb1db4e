/*
 * Authenticates incoming web requests and turns the result into WCF claims.
 * CustomAuthenticationManager reads the Authorization header, and each header kind takes its own
 * path. An "ICSToken" header is verified against a signing key and parsed into a principal, any
 * other header goes to the base manager, and a missing header gets a fixed service user built in
 * code. On the two paths handled here, the principal (a UserPrincipal wrapping a SimplePrincipal
 * of groups) is cached per lower-cased name and stored in the message's "Principal" property.
 * CustomAuthorizationPolicy later reads that property back, publishes it to the evaluation context
 * and adds a name claim, answering 403 when no principal is found.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Claims;
using System.IdentityModel.Selectors;
using System.IdentityModel.Policy;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.IdentityModel.Tokens;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Core.CommonLayer;
using Melretro.SQLelements.Core.CommonLayer.Exceptions;
using Melretro.SQLelements.Core.Security;
using System.Net;
using System.ServiceModel.Web;
using TracerX;

namespace Melretro.SQLelements.Service.Security
{
	/// <summary>
	/// Runs after authentication and turns the principal left in the message properties into the
	/// evaluation context's principal, its identities and one claim set.
	/// </summary>
	public class CustomAuthorizationPolicy : IAuthorizationPolicy
	{
		/// <summary>
		/// Claim type whose claims the authentication manager collects as groups; these end up as
		/// the SimplePrincipal's roles.
		/// </summary>
		public const string CLAIMTYPE_GROUP = "http://schemas.xmlsoap.org/claims/Group";
		/// <summary>
		/// Claim type whose claims are collected as role names for UserPrincipal; the no-header
		/// path issues "admin" and "user" under it.
		/// </summary>
		public const string CLAIMTYPE_ROLE = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role";

		private readonly string _id;

		public CustomAuthorizationPolicy()
		{
			// A fresh GUID per instance, so each policy object reports a distinct Id.
			_id = Guid.NewGuid().ToString();
		}

		/// <summary>
		/// Looks up the "Principal" property the authentication manager wrote to the incoming
		/// message. Returns null when reading the operation context throws (the exception is
		/// swallowed), when the property is absent, or when it holds something other than a
		/// UserPrincipal.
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

		/**
         * Called when the message twice, but only adds claims once
         */
		public bool Evaluate(EvaluationContext evaluationContext, ref object state)
		{
			// WCF hands the same state object back on repeated calls for one evaluation, so the
			// first call creates it and later calls see ClaimsAdded.
			CustomAuthState customState = null;
			// create our state

			if (state == null)
			{
				state = new CustomAuthState();
			}
			customState = (CustomAuthState)state;

			if (customState.ClaimsAdded)
			{
				// Claims were already added on an earlier pass; returning true again says the
				// policy has nothing more to add.
				return true;
			}
			UserPrincipal principal = GetCurrentUser();

			if (principal == null)
			{
				// Throws a WebFaultException, so the lines below never run with a null principal.
				UserNotAuthorized();
			}

			// WCF reads the "Principal" and "Identities" context properties to set the operation's
			// security principal and its identities.
			evaluationContext.Properties["Principal"] = principal;
			evaluationContext.Properties["Identities"] = new List<IIdentity> { principal.Identity };

			List<Claim> roleClaims = GetRoleClaims(principal);
			// Marked before the claim set is added; any later Evaluate call with this state
			// returns at the check above.
			customState.ClaimsAdded = true;

			// GetRoleClaims returns a one-element list, so the claim set is added on the first
			// pass.
			if (roleClaims != null && roleClaims.Count > 0)
			{
				evaluationContext.AddClaimSet(this, new UserClaimSet(principal, Issuer, roleClaims));
			}
			return true;
		}

		/// <summary>
		/// Sets 403 and a description on the outgoing web response, then throws a WebFaultException
		/// carrying the same status, which ends the evaluation.
		/// </summary>
		private static void UserNotAuthorized()
		{
			// Set the status code to indicate that the caller is not authorized
			WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Forbidden;
			WebOperationContext.Current.OutgoingResponse.StatusDescription = "User is not authorized to logon.";
			throw new WebFaultException(HttpStatusCode.Forbidden);
		}

		/// <summary>
		/// Builds a single NameIdentifier claim holding the identity's name with the Identity
		/// right; the principal's roles are not turned into claims here.
		/// </summary>
		private List<Claim> GetRoleClaims(UserPrincipal principal)
		{
			string clientip = principal.Identity.Name;
			return new List<Claim>() { new Claim(ClaimTypes.NameIdentifier, clientip, Rights.Identity)};
		}

		/// <summary>
		/// Every claim set this policy adds names the system claim set as its issuer.
		/// </summary>
		public ClaimSet Issuer => ClaimSet.System;

        public string Id => _id;

		/// <summary>
		/// Sharing state across all the provider methods
		/// this is used to work around how WCF calls each provider twice
		/// (once for Regular and once for Security pass)
		/// </summary>
		private class CustomAuthState
		{
			public bool ClaimsAdded { get; set; }
			public CustomAuthState()
			{
			}
		}
	}

	/// <summary>
	/// Picks an authentication path from the Authorization header and, on the two paths handled
	/// here, stores a UserPrincipal in the message properties for CustomAuthorizationPolicy. Keeps
	/// a per-instance cache of principals keyed by lower-cased user name.
	/// </summary>
	public class CustomAuthenticationManager : ServiceAuthenticationManager
	{
		private static readonly Logger LogX = Logger.GetLogger("CustomAuthorizationManager");

		public override ReadOnlyCollection<IAuthorizationPolicy> Authenticate(ReadOnlyCollection<IAuthorizationPolicy> authPolicy, Uri listenUri, ref Message message)
		{
			// The logging scope opened here closes when any path returns or throws.
			using (LogX.InfoCall("Authenticate"))
			{
				// Reads the raw header from the current web request, so a WebOperationContext must
				// exist.
				var authHeader = WebOperationContext.Current.IncomingRequest.Headers.Get("Authorization");
				if (authHeader != null)
				{
					// Case-insensitive prefix match, e.g. "icstoken abc:def" is routed to
					// SwtAuthentication; that path returns authPolicy itself and does not call the
					// base manager.
					if (authHeader.StartsWith("ICSToken ", StringComparison.InvariantCultureIgnoreCase))
					{
						return SwtAuthentication(authHeader, authPolicy, listenUri, ref message);
					}
					// Any other Authorization scheme is left entirely to the base manager, and no
					// principal is stored here.
					return base.Authenticate(authPolicy, listenUri, ref message);
				}
                // This is my hack for creating a security token for the services.
                var token = new AuthenticatedUser
                {
                    User = new User
                    {
                        Id = 2,
                        Name = "SQLelements Service",
                        IsActive = true,
                        UtcRegistered = DateTime.UtcNow
                    }
                };
                // The token built above for user Id 2 gets one application whose claims give the
                // user's name as identity, its Id as PPID and the roles "admin" and "user".
                var app = new UserApplication();
                app.ApplicationId = 2;
                app.Claims.Add(new UserApplicationClaim { ClaimType = ClaimTypes.NameIdentifier, Resource = token.User.Name, Right = Rights.Identity });
                app.Claims.Add(new UserApplicationClaim { ClaimType = ClaimTypes.PPID, Resource = token.User.Id.ToString(), Right = Rights.PossessProperty });
                app.Claims.Add(new UserApplicationClaim { ClaimType = CustomAuthorizationPolicy.CLAIMTYPE_ROLE, Resource = "admin", Right = Rights.PossessProperty });
                app.Claims.Add(new UserApplicationClaim { ClaimType = CustomAuthorizationPolicy.CLAIMTYPE_ROLE, Resource = "user", Right = Rights.PossessProperty });
                token.ApplicationClaims.Add(app);
                // Signs the serialized claims with the same decrypted setting key, as ASCII bytes,
                // that SwtAuthentication verifies ICSToken headers against.
                var keystr = EncryptionHelper.QuickDecrypt(Properties.Settings.Default.TokenSigningKey);
                token.HeaderSignature = token.GetSerializedClaimsSignature(System.Text.Encoding.ASCII.GetBytes(keystr));

                // From here the steps mirror SwtAuthentication: find the name, try the cache,
                // collect groups and roles, then build or reuse the principal.
                string finalname = null;
                var finalroles = new List<string>();
                var finalgroups = new List<string>();
                CachedCredential cc = null;
                foreach (var uac in token.ApplicationClaims)
                {
                    foreach (var c in uac.Claims)
                    {
                        // Only the first NameIdentifier or Name claim sets the name; later name
                        // claims are ignored.
                        if (string.IsNullOrEmpty(finalname))
                        {
                            if (c.ClaimType == System.IdentityModel.Claims.ClaimTypes.NameIdentifier || c.ClaimType == System.IdentityModel.Claims.ClaimTypes.Name)
                            {
                                finalname = c.Resource;
                                // check cache for previous stored role/group credentials data.
                                lock (cache) if (cache.TryGetValue(finalname.ToLower(), out cc))
                                {
                                    // valid cached credentials, no need to process anything else
                                    if (cc.Expires > DateTime.UtcNow) 
                                        break;

                                    // expired cached credentials, remove from cache. 
                                    cache.Remove(finalname.ToLower());
                                    // An expired entry is dropped and cc reset, so the loops
                                    // continue and a new principal is built below.
                                    cc = null;
                                }
                            }
                        }
                        // Group claims become the SimplePrincipal's roles and role claims become
                        // UserPrincipal's own roles; other claim types, such as PPID, are skipped.
                        if (c.ClaimType == CustomAuthorizationPolicy.CLAIMTYPE_GROUP)
                            finalgroups.Add(c.Resource);

                        else if (c.ClaimType == CustomAuthorizationPolicy.CLAIMTYPE_ROLE)
                            finalroles.Add(c.Resource);
                    }
                    // if must credentials where returned from the cache. Exit out of loop.
                    if (cc != null) break;
                }
                // cc is still null when no unexpired cache entry was found; a cache hit skips
                // building and reuses the cached principal instead of the claims read in this
                // request.
                if (cc == null)
                {
                    if (string.IsNullOrEmpty(finalname))
                        throw new SecurityTokenValidationException("Authentication token is invalid (identity)");

                    // Both paths give the identity the authentication type "ICSToken".
                    GenericIdentity windowsPrincipal = new System.Security.Principal.GenericIdentity(finalname, "ICSToken");
                    SimplePrincipal simplePrincipal = new SimplePrincipal(windowsPrincipal, finalgroups.ToArray());
                    UserPrincipal user = new UserPrincipal(token.User, simplePrincipal, finalroles.ToArray());
                    // Stored with Expires set to the creation time; the lookup above reuses an
                    // entry only while its Expires is later than UtcNow.
                    cc = new CachedCredential { Expires = DateTime.UtcNow, Principal = user};
                    // cache credentials
                    lock (cache) cache[finalname.ToLower()] = cc;
                }
                // CustomAuthorizationPolicy.GetCurrentUser reads this property back during
                // authorization.
                message.Properties["Principal"] = cc.Principal;
			return base.Authenticate(authPolicy, listenUri, ref message);
            }
		}

		/// <summary>
		/// Shared by all requests this manager instance handles; every read and write takes
		/// lock(cache). Keys are lower-cased names, so "Admin" and "admin" share one entry.
		/// </summary>
		private Dictionary<string, CachedCredential> cache = new Dictionary<string, CachedCredential>();

		/// <summary>
		/// Header format is "ICSToken &lt;claims&gt;:&lt;signature&gt;". Example: "ICSToken
		/// abc:x:y" splits on the first space into "ICSToken" and "abc:x:y", then on the first
		/// colon into "abc" and "x:y", so the signature part may itself contain colons.
		/// </summary>
		private ReadOnlyCollection<IAuthorizationPolicy> SwtAuthentication(string header, ReadOnlyCollection<IAuthorizationPolicy> authPolicy, Uri listenUri, ref Message message)
		{
			var pair = header.Split(new char[] { ' ' }, 2);
			// A missing separator throws before any token parsing.
			if (pair.Length != 2)
				throw new SecurityTokenValidationException("User id or password not valid for basic authentication");

			pair = pair[1].Split(new char[] { ':' }, 2);
			if (pair.Length != 2)
				throw new SecurityTokenValidationException("User id or password not valid for basic authentication");

            // claims are imbedded in the header information 
            var token = new AuthenticatedUser(AuthenticatedUser.GetDeserializedClaims(pair[0]), pair[1]);
            // The signature is checked against the decrypted signing key; a mismatch rejects the
            // request before any claim is read.
            var keystr = EncryptionHelper.QuickDecrypt(Properties.Settings.Default.TokenSigningKey);
            if (!token.IsSignatureValid(System.Text.Encoding.ASCII.GetBytes(keystr)))
			{
				throw new SecurityTokenValidationException("Authentication token is invalid");
			}

            User user = token.User;
            string finalname = null;
            var finalroles = new List<string>();
            var finalgroups = new List<string>();
            CachedCredential cc = null;
            foreach (var uac in token.ApplicationClaims)
            {
                foreach (var c in uac.Claims)
                {
                    if (string.IsNullOrEmpty(finalname))
                    {
                        if (c.ClaimType == System.IdentityModel.Claims.ClaimTypes.NameIdentifier || c.ClaimType == System.IdentityModel.Claims.ClaimTypes.Name)
                        {
                            // The first NameIdentifier or Name claim gives the cache key; an
                            // unexpired hit breaks the inner loop, and the check after that loop
                            // breaks the outer one.
                            finalname = c.Resource;
                            // check cache for previous stored role/group credentials data.
                            lock (cache) if (cache.TryGetValue(finalname.ToLower(), out cc))
                            {
                                // valid cached credentials, no need to process anything else
                                if (cc.Expires > DateTime.UtcNow)
                                    break;

                                // expired cached credentials, remove from cache. 
                                cache.Remove(finalname.ToLower());
                                cc = null;
                            }
                        }
                    }
                    if (c.ClaimType == CustomAuthorizationPolicy.CLAIMTYPE_GROUP)
                        finalgroups.Add(c.Resource);

                    else if (c.ClaimType == CustomAuthorizationPolicy.CLAIMTYPE_ROLE)
                        finalroles.Add(c.Resource);
                }
                // if must credentials where returned from the cache. Exit out of loop.
                if (cc != null)
                    break;
            }
            if (cc == null)
            {
                // A correctly signed token with no NameIdentifier or Name claim is rejected here.
                if (string.IsNullOrEmpty(finalname))
                    throw new SecurityTokenValidationException("Authentication token is invalid (identity)");

                GenericIdentity windowsPrincipal = new System.Security.Principal.GenericIdentity(finalname, "ICSToken");
                SimplePrincipal simplePrincipal = new SimplePrincipal(windowsPrincipal, finalgroups.ToArray());
                // Roles here come from the token's role claims; UserPrincipal checks them before
                // it falls back to the group list.
                UserPrincipal pal = new UserPrincipal(user, simplePrincipal, finalroles.ToArray());
                cc = new CachedCredential { Expires = DateTime.UtcNow, Principal = pal};
                // cache credentials
                lock (cache) cache[finalname.ToLower()] = cc;
            }

            message.Properties["Principal"] = cc.Principal;
            // Returns the incoming policies unchanged; the principal travels in the message
            // property set above.
            return authPolicy;
        }

		/// <summary>
		/// Aggregates the given exceptions, while Message reports GetBaseException().Message
		/// instead of the aggregate's combined text.
		/// </summary>
		[Serializable]
		public class WrappedException : AggregateException
		{
			public WrappedException(params Exception[] innerExceptions)
				: base(innerExceptions)
			{ }

			public override string Message
			{
				get
				{
					return GetBaseException().Message;
				}
			}
		}
	}

	/// <summary>
	/// IPrincipal over an identity and a list of group names; IsInRole looks for the name in that
	/// list ignoring case with the invariant culture and is false when the list is null or empty.
	/// Example: groups ["Ops"] make IsInRole("ops") true.
	/// </summary>
	class SimplePrincipal : IPrincipal
	{
        private IIdentity identity;
		 
		internal string[] Roles { get; set; }

		internal SimplePrincipal(IIdentity identity, string[] groups)
		{
            this.identity = identity;
            this.Roles = groups;
        }

		public IIdentity Identity
		{
			get { return identity; }
		}

		public bool IsInRole(string role)
		{
            if (Roles == null || Roles.Length == 0)
                return false;

            return Roles.Contains(role, StringComparer.InvariantCultureIgnoreCase);
		}
	}

    /// <summary>
    /// Cache entry: a principal and the UTC time after which lookups stop reusing it.
    /// </summary>
    class CachedCredential
    {
        public IPrincipal Principal { get; set; }
        public DateTime Expires { get; set; }
    }

	/// <summary>
	/// Validate returns without throwing for any user name and password, so every pair passes this
	/// validator.
	/// </summary>
	public class CustomUserValidator : UserNamePasswordValidator
	{
		public override void Validate(string userName, string password)
		{
		}
	}

	/// <summary>
	/// IPrincipal holding the application User, a wrapped principal and role names; Identity comes
	/// from the wrapped principal.
	/// </summary>
	public class UserPrincipal : IPrincipal
	{
		#region Members

		private readonly User _user;
		private readonly IPrincipal _principal;
		private readonly string[] _roles;

		#endregion

		#region Constructor

		public UserPrincipal(User user, IPrincipal principal, String[] roles)
		{
            _user = user;
            _principal = principal;
            _roles = roles;
        }

		#endregion

		#region Properties

		public User User => _user;


        public IPrincipal WrappedPrincipal => _principal;

        public IIdentity Identity => _principal.Identity;

        #endregion

		#region Methods Override

		/// <summary>
		/// False when there is no User. Otherwise a role in the own list matches ignoring case with
		/// the current culture, e.g. roles ["admin","user"] answer IsInRole("Admin") true; if none
		/// matches, the wrapped principal decides, which for SimplePrincipal means the group list.
		/// A matching empty-string role still falls through, since the found value is tested with
		/// IsNullOrEmpty.
		/// </summary>
		public bool IsInRole(string role)
		{
			if (_user == null)
				return false;

            if (_roles != null && _roles.Length > 0)
            {
                var roleName = _roles.FirstOrDefault(r => r.Equals(role, StringComparison.CurrentCultureIgnoreCase));
                if (!string.IsNullOrEmpty(roleName))
                {
                    return true;
                }
            }
            return _principal.IsInRole(role);
        }

		#endregion
	}

	/// <summary>
	/// Default claim set that also carries the UserPrincipal it was built for, so code holding the
	/// claim set can reach the principal.
	/// </summary>
	public class UserClaimSet : DefaultClaimSet
	{
		readonly UserPrincipal _principal;

		public UserClaimSet(UserPrincipal principal, ClaimSet issuer, List<Claim> claims)
			: base(issuer,claims)
		{
			_principal = principal;
		}

		public UserPrincipal Principal
		{
			get { return _principal; }
		}
	}
}

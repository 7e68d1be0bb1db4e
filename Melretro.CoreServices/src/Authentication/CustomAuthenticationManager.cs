/*
 * Authenticates each incoming WCF web request from its HTTP Authorization header and attaches the
 * resulting principal to the message as the "Principal" property. Authenticate picks a scheme by
 * header prefix: Basic goes to BasicAuthentication, ICSToken to SwtAuthentication, and NTLM or
 * Negotiate to the base manager followed by NativeAuthentication. Any other prefix goes to the
 * base manager alone. A request with no header runs repository initialization and is given a
 * service user with fixed admin and user role claims. The Basic, ICSToken and no-header paths
 * share a per-instance cache of CachedCredential keyed by lower-cased user name and guarded by
 * locking the dictionary itself. Each principal is a UserPrincipal wrapping either a
 * SimplePrincipal or a WindowsPrincipal.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.IdentityModel.Selectors;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.ServiceModel.Security;
using System.ServiceModel.Dispatcher;
using System.Text;
using Melretro.CoreServices.Helpers;
using Melretro.CoreServices.Common;
using Melretro.CoreServices.Common.Core;
using Melretro.CoreServices.Common.Extensions;
using Melretro.CoreServices.Common.Authentication;
using System.Linq;
using System.IdentityModel.Tokens;
using TracerX;
using StringExtensions = Melretro.CoreServices.Common.Extensions.StringExtensions;



namespace Melretro.CoreServices.Authentication
{
	/// <summary>
	/// Cached authentication (User only) for Web Services requests
	/// </summary>
	/// <remarks>
	/// The security context, including Windows Identity, is NOT cached. Only the user & group data is cached
	/// </remarks>
	class CachedCredential
	{
		/// <summary>
		/// Gets or sets the cached principal user object
		/// </summary>
		/// <returns>The cached principal user object</returns>
		public IPrincipal Principal { get; set; }
		/// <summary>
		/// Gets or sets the expiration time.
		/// </summary>
		/// <returns>The expiration time.</returns>
		public DateTime Expires { get; set; }
	}

	/// <summary>
	/// Customer Authentication Manager for Authentication and Validation of all Web Service and NET. Remote communications
	/// </summary>
	public class CustomAuthenticationManager : ServiceAuthenticationManager
	{
		private static readonly Logger LogX = Logger.GetLogger("CustomAuthorizationManager");

		/// <remarks>user name and principal are cached</remarks>
		private Dictionary<string, CachedCredential> cache = new Dictionary<string, CachedCredential>();

		/// <summary>
		/// Reads under the same lock every write to cache takes, so concurrent requests sharing
		/// this manager instance don't corrupt the dictionary; the credential returned may already
		/// be past Expires, and each caller checks that itself.
		/// </summary>
		private bool TryGetCached(string key, out CachedCredential credential)
		{
			lock (cache) return cache.TryGetValue(key, out credential);
		}
		/// <summary>
		/// Authenticate the current principal
		/// </summary>
		/// <param name="authPolicy"></param>
		/// <param name="listenUri"></param>
		/// <param name="message"></param>
		/// <returns></returns>
		public override ReadOnlyCollection<IAuthorizationPolicy> Authenticate(ReadOnlyCollection<IAuthorizationPolicy> authPolicy, Uri listenUri, ref System.ServiceModel.Channels.Message message)
		{
			using (LogX.InfoCall("Authenticate"))
			{
				// The header is read from the current web request rather than from the message
				// argument, so this only works when a WebOperationContext exists for the call.
				var authHeader = WebOperationContext.Current.IncomingRequest.Headers.Get("Authorization");

				if (authHeader != null)
				{
					// Prefixes are matched ignoring case and include the trailing space, so "basic
					// xyz" matches while a bare "Basic" with no space falls through to the base
					// manager below.
					if (authHeader.StartsWith("BASIC ", StringComparison.InvariantCultureIgnoreCase))
					{
						return BasicAuthentication(authHeader, authPolicy, listenUri, ref message);
					}

					if (authHeader.StartsWith("ICSToken ", StringComparison.InvariantCultureIgnoreCase))
					{
						return SwtAuthentication(authHeader, authPolicy, listenUri, ref message);
					}


					// The base manager runs first so the message's security property holds the
					// negotiated Windows identity; its returned policies are discarded and
					// NativeAuthentication returns the incoming authPolicy instead.
					if (authHeader.StartsWith("NTLM ", StringComparison.InvariantCultureIgnoreCase) || authHeader.StartsWith("Negotiate ", StringComparison.InvariantCultureIgnoreCase))
					{
						base.Authenticate(authPolicy, listenUri, ref message);
						return NativeAuthentication(ref message, authPolicy);
					}

					// An unrecognised scheme is left entirely to the base manager, and no
					// "Principal" property is set on the message.
					return base.Authenticate(authPolicy, listenUri, ref message);
				}
				/////////////
				// Initialize
				/////////////

				var initialUsers = Properties.Settings.Default.InitialUsers;
				// When the setting is empty, the single initial user becomes the current domain
				// name followed by \Administrator, for example "CORP\Administrator".
				if (string.IsNullOrEmpty(initialUsers))
				{
					// this is a fallback, it should never be hit.
					initialUsers = string.Format("{0}\\Administrator", Environment.UserDomainName);
				}

				// The setting is a semicolon-separated list, so "CORP\a;CORP\b" yields the two
				// names "CORP\a" and "CORP\b".
				string[] initialUserList = initialUsers.Split(new char[] { ';' });
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                // Initialization is called with the base URL, the executing assembly's version and
                // the initial users on every request that arrives without an Authorization header.
                var application = RepositoryHelper.Initialize(Constants.BaseUrl, version.ToString(), initialUserList);
				// A null application is logged but does not stop the request;
				// CoreServicesApplicationID then keeps whatever value it already had.
				if (application == null)
				{
					LogX.Error("Initialize may not have completed successfully.  Returned application is null.");
				}
				else
				{
					// Set these here! because they were not set within application startup because of thread race conditions
					Constants.CoreServicesApplicationID = application.Id;
				}

				var activeUserApplication = new AuthenticatedUser();
				// If there is no application or it has no ServiceUser, a fallback active user with
				// Id 2 named "ServiceUser" is used.
				activeUserApplication.User = (application != null ? application.ServiceUser : null) ?? new User { Id = 2, Name = "ServiceUser", IsActive = true, UtcRegistered = DateTime.UtcNow };

				var userName = activeUserApplication.User.Name;
				var userId = activeUserApplication.User.Id;
				var appl = new UserApplication();

				appl.ApplicationId = Common.Constants.CoreServicesApplicationID;

				// Four claims are built in order: NameIdentifier with the user name, PPID with the
				// user id as text, and the roles "admin" and "user". The cache scan below depends
				// on this order.
				var claim = new UserApplicationClaim();
				claim.ClaimType = ClaimTypes.NameIdentifier;
				claim.Resource = userName;
				claim.Right = Rights.Identity;
				appl.Claims.Add(claim);

				claim = new UserApplicationClaim();
				claim.ClaimType = ClaimTypes.PPID;
				claim.Resource = userId.ToString();
				claim.Right = Rights.PossessProperty;
				appl.Claims.Add(claim);

				claim = new UserApplicationClaim();
				claim.ClaimType = RepositoryHelper.DefaultRoleClaimType;
				claim.Resource = "admin";
				claim.Right = Rights.PossessProperty;
				appl.Claims.Add(claim);

				claim = new UserApplicationClaim();
				claim.ClaimType = RepositoryHelper.DefaultRoleClaimType;
				claim.Resource = "user";
				claim.Right = Rights.PossessProperty;
				appl.Claims.Add(claim);


				activeUserApplication.ApplicationClaims.Add(appl);
				string tokeSigningKey = EncryptionHelper.QuickDecrypt(Properties.Settings.Default.TokenSigningKey);
				// The signature is stored on the object, but nothing later in this path checks it.
				activeUserApplication.HeaderSignature = activeUserApplication.GetSerializedClaimsSignature(Encoding.ASCII.GetBytes(tokeSigningKey));

                string cachedUserName = null;
                var cachedRoles = new List<string>();
                var cachedGroups = new List<string>();
                CachedCredential credential = null;


                // Same scan as in SwtAuthentication: the first NameIdentifier or Name claim sets
                // the cache key, and group and role claims are collected. Traced here,
                // NameIdentifier comes first; on a cache miss, PPID matches neither list and the
                // two role claims give cachedRoles ["admin", "user"] with no groups.
                foreach (UserApplication userApplication in activeUserApplication.ApplicationClaims)
                {
                    foreach (UserApplicationClaim userClaim in userApplication.Claims)
                    {
                        if (string.IsNullOrEmpty(cachedUserName))
                        {
                            if (userClaim.ClaimType == ClaimTypes.NameIdentifier || userClaim.ClaimType == ClaimTypes.Name)
                            {
                                cachedUserName = userClaim.Resource;
                                // On a miss, continue only skips the group and role checks for
                                // this name claim and moves on to the next claim.
                                if (!TryGetCached(cachedUserName.ToLower(), out credential)) continue;
                                // A live entry ends the inner loop immediately, before any roles
                                // are collected, and the check after the inner loop then ends the
                                // outer loop.
                                if (credential.Expires > DateTime.UtcNow) break;
                                lock (cache) cache.Remove(cachedUserName.ToLower());
                                credential = null;
                            }
                        }
                        if (userClaim.ClaimType == RepositoryHelper.DefaultGroupClaimType) cachedGroups.Add(userClaim.Resource);
                        else if (userClaim.ClaimType == RepositoryHelper.DefaultRoleClaimType) cachedRoles.Add(userClaim.Resource);
                    }
                    if (credential != null) break;
                }
                if (credential == null)
                {
                    // Claims without a NameIdentifier or Name entry leave no key for the cache or
                    // the identity, so the request is rejected.
                    if (string.IsNullOrEmpty(cachedUserName)) { throw new System.IdentityModel.Tokens.SecurityTokenValidationException("Authentication token is invalid (identity)"); }

                    var user = activeUserApplication.User;
 
                    var identity = new GenericIdentity(cachedUserName, "ICSToken");
                    var simple = new SimplePrincipal(identity, cachedGroups.ToArray());
                    var up = new UserPrincipal(user, simple, cachedRoles.ToArray());

                    // The entry is stored under the lower-cased name, so "ServiceUser" and
                    // "serviceuser" share one slot.
                    credential = new CachedCredential { Expires = DateTime.UtcNow, Principal = up };
                    lock (cache) cache[cachedUserName.ToLower()] = credential;
                }

                // Downstream code receives the principal through this message property, not
                // through the returned policies.
                message.Properties["Principal"] = credential.Principal;

                return base.Authenticate(authPolicy, listenUri, ref message);

            }
		}

        /// <summary>
        /// Handles NTLM and Negotiate requests. Users must exist in the repository and be active.
        /// The result is never cached, so the repository is queried on every such request.
        /// </summary>
        private ReadOnlyCollection<IAuthorizationPolicy> NativeAuthentication(ref System.ServiceModel.Channels.Message message, ReadOnlyCollection<IAuthorizationPolicy> authPolicy)
		{
			// This relies on base.Authenticate having already run so that the security property
			// carries the Windows identity.
			SecurityMessageProperty secMsg = message.Properties.Security;
			WindowsIdentity id = secMsg.ServiceSecurityContext.WindowsIdentity;
			if (id == null || id.IsAnonymous) { throw new SecurityTokenValidationException("User credentials not valid for this domain"); }

			string username = id.Name;

            var user = RepositoryHelper.GetUser(username);
			if (user == null || user.IsActive == false) throw new SecurityTokenValidationException("User id is not an authorized user");
			WindowsPrincipal wp = new WindowsPrincipal(id);

		    string[] roles = null;
            if (user != null)
            {
                // Only user Type "M" or "A" gets the "admin" role; any other type leaves roles
                // null.
                if (user.Type == "M" || user.Type == "A") { roles = new string[] { "admin" }; }
            }

            var principal = new UserPrincipal(user, wp, roles);

            message.Properties["Principal"] = principal;
            return authPolicy;
        }

		/// <summary>
		/// SWTs the authentication.
		/// </summary>
		/// <param name="header">The header.</param>
		/// <param name="authPolicy">The auth policy.</param>
		/// <param name="listenUri">The listen URI.</param>
		/// <param name="message">The message.</param>
		/// <returns>auth policy</returns>
		/// <exception cref="SecurityTokenValidationException"></exception>
		private ReadOnlyCollection<IAuthorizationPolicy> SwtAuthentication(string header, ReadOnlyCollection<IAuthorizationPolicy> authPolicy, Uri listenUri, ref System.ServiceModel.Channels.Message message)
		{
			//
			// SWT format
			// ==============
			// Authorization: ICSToken <Base64 encoded json>:<Base64 encoded symmetric key hash>
			//
			var authorizationTokenValues = header.Split(new char[] { ' ' }, 2);
			// Splitting on the first space separates the scheme from the token, for example
			// "ICSToken abc:def" gives "ICSToken" and "abc:def".
			if (authorizationTokenValues.Length != 2) {  throw new SecurityTokenValidationException("User id or password not valid for basic authentication"); }
			
			string authorization = authorizationTokenValues[1]; 
			// Splitting at the first colon keeps any later colons in the signature part:
			// "abc:def:ghi" gives "abc" and "def:ghi".
			authorizationTokenValues = authorization.Split(new char[] { ':' }, 2);   
			if (authorizationTokenValues.Length != 2) { throw new SecurityTokenValidationException("User id or password not valid for basic authentication"); }

			// The first part is deserialized into claims and the second is kept as the signature
			// to check against them.
			AuthenticatedUser user = new AuthenticatedUser(AuthenticatedUser.GetDeserializedClaims(authorizationTokenValues[0]), authorizationTokenValues[1]);
            string tokeSigningKey = EncryptionHelper.QuickDecrypt(Properties.Settings.Default.TokenSigningKey);
            // The signature is verified with the decrypted signing key before any claim is read. A
            // token whose claims were altered after signing fails here.
            if (user.IsSignatureValid(Encoding.ASCII.GetBytes(tokeSigningKey)) == false)
			{
				throw new SecurityTokenValidationException("Authentication token is invalid");
			}

			var serverUser = user.User;
		    string cachedUserName = null;
		    var cachedRoles = new List<string>();
		    var cachedGroups = new List<string>();
            CachedCredential credential = null;
            
			// The first NameIdentifier or Name claim becomes the cache key. A live cached entry
			// ends both loops and is reused, while an expired one is removed. All group and role
			// claims are collected for a fresh principal.
			for (int iUserApp = 0; iUserApp < user.ApplicationClaims.Count; iUserApp++)
				{
					var userApplication = (UserApplication)user.ApplicationClaims[iUserApp];
					for (int iClaim = 0; iClaim < userApplication.Claims.Count; iClaim++)
					{
						var userClaim = (UserApplicationClaim)userApplication.Claims[iClaim];
						if (string.IsNullOrEmpty(cachedUserName) )
						{
							if (userClaim.ClaimType == ClaimTypes.NameIdentifier || userClaim.ClaimType == ClaimTypes.Name)
							{
							    cachedUserName = userClaim.Resource;
							    // On a cache miss only this name claim's group and role checks are
							    // skipped; the scan goes on with the next claim.
							    if (!TryGetCached(cachedUserName.ToLower(), out credential)) continue;
							    // if we are within the timespan for cached credentialls return it; otherwise remove and continue
							    if (credential.Expires > DateTime.UtcNow) break;
							    lock (cache) cache.Remove(cachedUserName.ToLower());
							    credential = null;
							}
						}
                        
                        if (userClaim.ClaimType == RepositoryHelper.DefaultGroupClaimType) cachedGroups.Add(userClaim.Resource);
						if (userClaim.ClaimType == RepositoryHelper.DefaultRoleClaimType) cachedRoles.Add(userClaim.Resource);
					}
				    if (credential != null) { break; }
				}

            if (credential == null)
            {
                
                if (string.IsNullOrEmpty(cachedUserName)) throw new SecurityTokenValidationException("Authentication token is invalid (identity)");
                // A user carried inside the token is used as is; only when the token has none is
                // the repository asked by the cached name.
                if (serverUser == null) serverUser = RepositoryHelper.GetUser(cachedUserName);
                
                if (serverUser == null) throw new SecurityTokenValidationException("Authentication token is invalid (user)");

                var identity = new GenericIdentity(cachedUserName, "ICSToken");
                var simple = new SimplePrincipal(identity, cachedGroups.ToArray());
                var principal = new UserPrincipal(serverUser, simple, cachedRoles.ToArray());
                // The new entry replaces any existing one for the same lower-cased name.
                credential = new CachedCredential { Expires = DateTime.UtcNow, Principal = principal };
                lock (cache) cache[cachedUserName.ToLower()] = credential;
            }

            message.Properties["Principal"] = credential.Principal;

            // The incoming policies are returned unchanged; the principal travels only through the
            // message property set just above.
            return authPolicy;
		}


		/// <summary>
		/// Basics the authentication.
		/// </summary>
		/// <param name="header">The header.</param>
		/// <param name="authPolicy">The auth policy.</param>
		/// <param name="listenUri">The listen URI.</param>
		/// <param name="message">The message.</param>
		/// <returns>auth policy</returns>
		/// <exception cref="SecurityTokenValidationException"></exception>
		private ReadOnlyCollection<IAuthorizationPolicy> BasicAuthentication(string header, ReadOnlyCollection<IAuthorizationPolicy> authPolicy, Uri listenUri, ref System.ServiceModel.Channels.Message message)
		{
			// Base64 encoded user name and password http://www.ietf.org/rfc/rfc1945.txt
			// Authorization: Basic base64(userid:password)
			var authorizationTokenValues = header.Split(new char[] { ' ' }, 2);
			if (authorizationTokenValues.Length != 2) { throw new SecurityTokenValidationException("User id or password not valid for basic authentication"); }

			// Convert.FromBase64String throws FormatException for input that is not valid Base64,
			// so a malformed value surfaces as that rather than as a
			// SecurityTokenValidationException.
			var base64encoded = Convert.FromBase64String(authorizationTokenValues[1]);

			// Decoding as ASCII turns any byte above 127 into '?'. For example "YWxpY2U6c2VjcmV0"
			// decodes to "alice:secret".
			header = Encoding.ASCII.GetString(base64encoded);
			// Splitting at the first colon lets the password itself contain colons: "alice:a:b"
			// gives user "alice" and password "a:b".
			authorizationTokenValues = header.Split(new char[] { ':' }, 2);
			if (authorizationTokenValues.Length != 2) { throw new SecurityTokenValidationException("User id or password not valid for basic authentication"); }

            // check cache
            CachedCredential credential = null;
            // The key is lower-cased, so "CORP\Bob" and "corp\bob" hit the same entry.
            string cachedUserName = authorizationTokenValues[0].ToLower();
		    // While a cached entry is still before its Expires time, it is reused without calling
		    // Validate again.
		    if (TryGetCached(cachedUserName, out credential))
		    {
                // if we are within the timespan for cached credentialls return it; otherwise remove and continue
                if (credential.Expires > DateTime.UtcNow) message.Properties["Principal"] = credential.Principal;
		        else
		        {
                    lock (cache) cache.Remove(cachedUserName);
                    credential = null;
		        }
		    }

		    if (credential == null)
		    {
                // The repository is queried with the name as typed, not the lower-cased key. A
                // missing or inactive user is rejected before the password is checked.
                var user = RepositoryHelper.GetUser(authorizationTokenValues[0]);
                if (user == null || user.IsActive == false) throw new SecurityTokenValidationException("User id is not an authorized user");

                // Validate checks the password and supplies the inner principal that carries the
                // native groups.
                var principal = Validate(authorizationTokenValues[0], authorizationTokenValues[1]);

                string[] roles = null;
                if (user != null)
                {
                    if (user.Type == "M" || user.Type == "A") { roles = new string[] { "admin" }; }
                }

                var up = new UserPrincipal(user, principal, roles);
                // The credential is cached under the lower-cased name that was checked earlier.
                credential = new CachedCredential { Expires = DateTime.UtcNow, Principal = up };
                
                lock (cache) cache[cachedUserName] = credential;

		    }
            
            // On a cache hit this assigns the same principal that was already set above.
            message.Properties["Principal"] = credential.Principal;

		    return authPolicy;
		}

        /// <summary>
        /// Validates the specified user name.
        /// </summary>
        /// <param name="userName">The user name.</param>
        /// <param name="password">The password.</param>
        /// <returns></returns>
        public IPrincipal Validate(String userName, String password)
        {
            var principal = default(IPrincipal);
            var hostName = default(string);

            bool isadmin = false;
            var nativeGroups = default(string[]);

            // "CORP\bob" splits into ["CORP", "bob"], "bob" into ["bob"], and "a\b\c" into three
            // parts, which is rejected at the end.
            string[] usernameBits = userName.Split('\\');

            if (usernameBits.Length == 1)
            {
                nativeGroups = RepositoryHelper.AuthenticateUser(usernameBits[0], password, RepositoryHelper.AuthType.Sql, out isadmin);
                
                // The identity keeps the whole name as given and records "SQL" as its
                // authentication type.
                var identity = new GenericIdentity(userName, "SQL");
                principal = new SimplePrincipal(identity, nativeGroups);
            }
            else if (usernameBits.Length == 2)
            {
                // A non-empty password is required only on the domain path; the SQL path passes
                // whatever was given.
                if (string.IsNullOrEmpty(password))
                    throw new ArgumentException("Password is not specified.");

                // From here on userName is only the part after the backslash, so for "CORP\bob"
                // the identity below is named "bob".
                userName = usernameBits[1];
                hostName = usernameBits[0];
                using (ImpersonationContext impersonationContext = new ImpersonationContext(hostName, userName, password))
                {
                    // Logon has to happen before RunAs, and the using block disposes the
                    // impersonation context once the principal is built.
                    impersonationContext.LogonUser();

                    try
                    {
                        impersonationContext.RunAs(() =>
                        {
                            nativeGroups = RepositoryHelper.AuthenticateUser(usernameBits[0], password, RepositoryHelper.AuthType.Integrated, out isadmin);
                        });

                    }
                    catch
                    {
                    }

                    var windowsIdentity = new GenericIdentity(userName, "Windows");
                    principal = new SimplePrincipal(windowsIdentity, nativeGroups);
                }
            }
            else
            {
                throw new ArgumentException("Incorrect user name format");
            }
            return principal;
        }
	}

    /// <summary>
    /// Holds an identity and a set of role or group names. GetUserToken reads Roles to emit one
    /// group claim per entry.
    /// </summary>
    internal class SimplePrincipal : System.Security.Principal.IPrincipal
    {
        private System.Security.Principal.IIdentity identity;
        internal string[] Roles { get; set; }
        internal SimplePrincipal(System.Security.Principal.IIdentity identity, string[] groups)
        {
            this.identity = identity;
            // The groups array is stored as passed, without copying, and may be null.
            this.Roles = groups;
        }
        public System.Security.Principal.IIdentity Identity
        {
            get
            {
                return identity;
            }
        }
        public bool IsInRole(string role)
        {
            // With null or empty Roles, every role check answers false.
            if (Roles == null || Roles.Length == 0) return false;
            // Matching ignores case under the invariant culture, so with Roles ["Admins"]
            // IsInRole("admins") is true.
            return Roles.Contains(role, StringComparer.InvariantCultureIgnoreCase);
        }

    }



}

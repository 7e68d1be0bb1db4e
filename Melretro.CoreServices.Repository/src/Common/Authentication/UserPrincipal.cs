using System;
using System.Collections.Generic;
using System.IdentityModel.Claims;
using System.Linq;
using System.Security.Principal;
using Melretro.CoreServices.Common.Core;

namespace Melretro.CoreServices.Common.Authentication
{
    /// <summary>
    /// The repository user of a request, wrapping the principal its credentials gave.
    /// </summary>
    public class UserPrincipal : IPrincipal
    {
        private readonly User _user;
        private readonly IPrincipal _principal;
        private readonly string[] _roles;

        public UserPrincipal(User user, IPrincipal principal, String[] roles)
        {
            _user = user;
            _principal = principal;
            _roles = roles;
        }

        public User User => _user;

        public IPrincipal WrappedPrincipal => _principal;

        public IIdentity Identity => _principal.Identity;

        /// <summary>
        /// The roles given at construction (such as "admin"); empty when there were none.
        /// </summary>
        public IEnumerable<string> Roles => _roles ?? new string[0];

        public bool IsInRole(string role)
        {
            if (_user == null)
                return false;

            if (_roles != null && _roles.Any(r => r.Equals(role, StringComparison.CurrentCultureIgnoreCase)))
            {
                return true;
            }
            return _principal.IsInRole(role);
        }
    }

    /// <summary>
    /// The claims of a request together with the UserPrincipal they were made for.
    /// </summary>
    public class UserClaimSet : DefaultClaimSet
    {
        private readonly UserPrincipal _principal;

        public UserClaimSet(UserPrincipal principal, ClaimSet issuer, List<Claim> claims)
            : base(issuer, claims)
        {
            _principal = principal;
        }

        public UserPrincipal Principal
        {
            get { return _principal; }
        }
    }
}

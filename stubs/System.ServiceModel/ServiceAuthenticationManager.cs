// Stand-in for System.ServiceModel.ServiceAuthenticationManager (WCF 4.5), which Mono's
// System.ServiceModel lacks, so a class deriving from it cannot load there. CoreServices compiles
// this file in; its AuthenticationInspector calls the manager for each request, as WCF's
// authentication step would.
using System.Collections.ObjectModel;
using System.IdentityModel.Policy;
using System.ServiceModel.Channels;

namespace System.ServiceModel
{
    public class ServiceAuthenticationManager
    {
        /// <summary>
        /// Like the framework's: accepts the message and returns the policies unchanged.
        /// </summary>
        public virtual ReadOnlyCollection<IAuthorizationPolicy> Authenticate(ReadOnlyCollection<IAuthorizationPolicy> authPolicy, Uri listenUri, ref Message message)
        {
            return authPolicy;
        }
    }
}

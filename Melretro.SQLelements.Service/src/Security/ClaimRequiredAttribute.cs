/*
 * Guards a service operation by claim: applied as an operation behavior, it registers itself as a
 * parameter inspector, and before each call it searches the caller's authorization claim sets for
 * a claim matching ClaimType and Right whose resource equals Resource, ignoring case. A match lets
 * the call proceed; otherwise the response status is set to 401 and a WebFaultException is thrown,
 * so the operation is not invoked. The default constructor requires the group claim with resource
 * "user".
 */
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Net;

namespace Melretro.SQLelements.Service.Security
{
    /// <summary>
    /// Defines the claims required to perform an action
    /// </summary>
    public class ClaimRequiredAttribute : System.Attribute, IOperationBehavior, IParameterInspector
    {
        /// <summary>
        /// The claim type required
        /// </summary>
        /// <see cref="System.IdentityModel.Claims.ClaimTypes"/>
        public string ClaimType { get; set; }

        /// <summary>
        /// The claimed right
        /// </summary>
        public string Right { get; set; }

        /// <summary>
        /// The resource in question
        /// </summary>
        public string Resource { get; set; }

        public ClaimRequiredAttribute()
        {
            ClaimType = "http://schemas.xmlsoap.org/claims/Group";
            Right = Rights.PossessProperty;
            Resource = "user";
        }

        #region IOperationBehavior Members

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            // The instance itself is the inspector, so the ClaimType, Right and Resource set on
            // the attribute are what BeforeCall checks on every call to this operation.
            dispatchOperation.ParameterInspectors.Add(this);
        }

        #endregion

        #region IParameterInspector Members

        // Checks for the Claims
        public object BeforeCall(string operationName, object[] inputs)
        {
            AuthorizationContext authContext = OperationContext.Current.ServiceSecurityContext.AuthorizationContext;
            foreach (ClaimSet claimSet in authContext.ClaimSets)
            {
                foreach (Claim claim in claimSet.FindClaims(ClaimType, Right))
                {
                    // The comparison ignores case, so a claim resource of "User" satisfies the
                    // default "user"; the first match across any claim set ends the search.
                    if (string.Compare(claim.Resource.ToString(), Resource, true) == 0)
                    {
                        // No correlation state is needed, so null is returned and AfterCall
                        // ignores it.
                        return null;
                    }
                }
            }

            // Reached only when no claim set held a match, including when there are no claim sets
            // at all.
            WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
            throw new WebFaultException(HttpStatusCode.Unauthorized);
        }

        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters)
        { }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
        { }

        public void Validate(OperationDescription operationDescription)
        { }

        public void AfterCall(string operationName, object[] outputs, object returnValue, object correlationState)
        { }

        #endregion


    }
}

using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.IdentityModel.Claims;
using TracerX;
using Melretro.CoreServices.Helpers;
using Melretro.CoreServices.Common;
using Melretro.CoreServices.Common.Core;
using Melretro.CoreServices.Common.Authentication;


using System.IdentityModel.Selectors;
using System.IdentityModel.Policy;

namespace Melretro.CoreServices.Authorization
{
    /// <summary>
    /// Basic Custom Authorization Manager
    /// </summary>
    public class CustomAuthorizationManager : ServiceAuthorizationManager
    {
        private static readonly Logger LogX = Logger.GetLogger("CustomAuthorizationManager");

        /// <summary>
        /// Validate the client principal role contains data that grants them permissions for the current service operation context
        /// </summary>
        /// <param name="operationContext">WCF <see cref="System.ServiceModel.OperationContext">OperationContext</see> containing all WCF context for the incoming service action request. </param>
        /// <returns>True if the user has the permissions </returns>
        protected override bool CheckAccessCore(OperationContext operationContext)
        {
            bool returnValue = default(bool);
            using (LogX.InfoCall("CheckAccessCore"))
            {
                OperationContext clientContext = OperationContext.Current;
                // accessUri is used only for the log entry.
                string accessUri = OperationContext.Current.EndpointDispatcher.EndpointAddress.Uri.ToString();

                LogX.Info("Authorizing request: " , accessUri);
                foreach (var claimSet in operationContext.ServiceSecurityContext.AuthorizationContext.ClaimSets)
                {
                    // Only claim sets issued by ClaimSet.System are considered. Claims from any
                    // other issuer never grant access.
                    if (claimSet.Issuer == ClaimSet.System)
                    {
                        // The first role claim with PossessProperty grants access, whatever the
                        // role's value.
                        foreach (var claim in claimSet.FindClaims(RepositoryHelper.DefaultRoleClaimType, Rights.PossessProperty))
                        {
                            return true;
                        }

                    }
                }
                // Reached when no system claim set holds a role claim, including when there are no
                // claim sets at all.
                returnValue = false;

            }

            return returnValue;
        }
    }

}

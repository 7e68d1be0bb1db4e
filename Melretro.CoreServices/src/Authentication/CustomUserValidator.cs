/*
 * Hooks into WCF's username/password validation. The Validate override has an empty body, so it
 * returns without throwing for every user name and password, and WCF accepts credentials whenever
 * a validator returns normally.
 */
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
using Melretro.CoreServices.Helpers;
using Melretro.CoreServices.Common;
using Melretro.CoreServices.Common.Core;
using Melretro.CoreServices.Common.Extensions;
using Melretro.CoreServices.Common.Authentication;

namespace Melretro.CoreServices.Authentication
{
    /// <summary>
    /// username/password authentication
    /// </summary>
    public class CustomUserValidator : UserNamePasswordValidator
    {
        public override void Validate(string userName, string password)
        {
        }
    }
}

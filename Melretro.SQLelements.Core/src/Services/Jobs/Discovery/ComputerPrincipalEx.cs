/*
 * Extends the account-management computer principal so the directory's dNSHostName attribute can
 * be read and written through ExtensionGet and ExtensionSet.
 */
using System.DirectoryServices.AccountManagement;

namespace Melretro.SQLelements.Core.Services.Jobs.Discovery
{
    [DirectoryObjectClass("computer")]
    [DirectoryRdnPrefix("CN")]
    public class ComputerPrincipalEx : ComputerPrincipal
    {
        public ComputerPrincipalEx(PrincipalContext context) : base(context)
        {
        }

        [DirectoryProperty("dNSHostName")]
        public string dNSHostName
        {
            get
            {
                var extObj = ExtensionGet("dNSHostName");
                // Returns null unless the attribute holds exactly one value, and also returns null
                // when that value is not a string.
                if (extObj.Length != 1)
                    return null;
                return extObj[0] as string;
            }
            set { ExtensionSet("dNSHostName", value); }
        }
    }
}

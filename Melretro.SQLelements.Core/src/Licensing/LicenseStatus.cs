/*
 * Outcome of a license check: valid, expired, over the allowed count, or a key that is not valid.
 */
namespace Melretro.SQLelements.Core.Licensing
{
    using System.Security;
    using System.Runtime.CompilerServices;
    using Melretro.License4Net;
    using TracerX;
    using Repo = Melretro.SQLelements.Core.Repository.Data;
    using Melretro.SQLelements.Core.Repository;


    public enum LicenseStatus
    {
        OK,
        Expired,
        CountExceeded,
        KeyNotValid
    }

}

/*
 * Names the stored recovery_model number; only FULL is listed.
 */
namespace Melretro.SQLelements.Core.Enums
{
    /// <summary>
    /// sys.databases.recovery_model.
    /// </summary>
    public enum DatabaseRecoveryModel
    {
        FULL = 1
    }
}

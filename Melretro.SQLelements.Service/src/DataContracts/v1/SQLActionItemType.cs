/*
 * Enumerates three SQL action item kinds, valued 0, 1 and 2 by default.
 */
#region UsingDirectives


#endregion

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    public enum SQLActionItemType
    {
        ActionItem,
        Summary,
        Detail
    }
}

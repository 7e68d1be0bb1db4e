/*
 * Values by which a list of results can be sorted.
 */
namespace Melretro.SQLelements.Core.Enums
{
    public enum SortResultsBy
    {
        InstanceCount,
        DatabaseCount,
        DataSize,
        LogSize,
        Activity,
        InstanceName
    }
}

using Melretro.SQLelements.Common.Flags;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    /// <summary>
    /// The day sets a time-of-day schedule names; its Days hold the repository's DaysOfWeek bit
    /// mask as an int.
    /// </summary>
    public enum Weekdays
    {
        None = (int)DaysOfWeek.None,
        Everyday = (int)DaysOfWeek.All
    }
}

using Melretro.SQLelements.Core.Enums;

namespace Melretro.SQLelements.Core.Repository.Data
{
    /// <summary>
    /// Database.Availability values, as the repository stores them (a DatabaseAvailability).
    /// </summary>
    internal static class DatabaseAvailabilityTypes
    {
        public const int Online = (int)DatabaseAvailability.Online;
    }

    /// <summary>
    /// Instance availability values, as the repository stores them (an InstanceAvailability).
    /// </summary>
    internal static class AvailabilityStatus
    {
        /// <summary>The instance's version cannot be monitored.</summary>
        public const int Unavailable = (int)InstanceAvailability.Unsupported;
    }
}

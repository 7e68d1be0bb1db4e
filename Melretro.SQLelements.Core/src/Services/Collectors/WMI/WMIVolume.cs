/*
 * Copies a volume's identifying strings, drive type, capacity and free space from
 * WMIObjectProperties, reading exactly the six names that GetPropNames returns.
 */
#region

using System;

#endregion

namespace Melretro.SQLelements.Core.Services.Collectors.WMI
{
    internal class WMIVolume
    {
        public String Name { get; private set; }
        public String DeviceID { get; private set; }
        public String DriveLetter { get; private set; }
        public Int32 DriveType { get; private set; }
        public Int64 Capacity { get; private set; }
        public Int64 FreeSpace { get; private set; }

        private WMIVolume()
        {
        }

        public WMIVolume(WMIObjectProperties props)
        {
            Name = props.GetString("Name");
            DeviceID = props.GetString("DeviceID");
            DriveLetter = props.GetString("DriveLetter");
            DriveType = props.GetInt32("DriveType");
            // Capacity and FreeSpace are read as 64-bit values.
            Capacity = props.GetInt64("Capacity");
            FreeSpace = props.GetInt64("FreeSpace");
        }

        internal static String[] GetPropNames()
        {
            return new[]
                {
                    "Name", "DeviceID", "DriveLetter", "DriveType", "Capacity", "FreeSpace"
                };
        }
    }
}

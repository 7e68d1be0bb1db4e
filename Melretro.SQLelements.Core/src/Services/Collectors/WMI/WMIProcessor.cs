/*
 * Copies a processor's name, device ID and maximum clock speed out of WMIObjectProperties.
 * GetPropNames lists the same three property names to request.
 */
#region

using System;

#endregion

namespace Melretro.SQLelements.Core.Services.Collectors.WMI
{
    internal class WMIProcessor
    {
        public String Name { get; private set; }
        public String DeviceID { get; private set; }
        public Int32 MaxClockSpeed { get; private set; }

        private WMIProcessor()
        {
        }

        public WMIProcessor(WMIObjectProperties props)
        {
            Name = props.GetString("Name");
            DeviceID = props.GetString("DeviceID");
            MaxClockSpeed = props.GetInt32("MaxClockSpeed");
        }

        /// <summary>
        /// Must stay in step with the names read in the constructor.
        /// </summary>
        internal static String[] GetPropNames()
        {
            return new[]
                {
                    "Name", "DeviceID", "MaxClockSpeed"
                };
        }
    }
}

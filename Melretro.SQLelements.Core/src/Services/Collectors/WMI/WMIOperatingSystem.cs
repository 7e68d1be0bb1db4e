/*
 * Holds one operating-system WMI result. The constructor reads six named properties and
 * GetPropNames requests the same six, so a property added to one must be added to the other.
 */
using System;
using System.Text;
using Melretro.SQLelements.Common.SqlServer;

namespace Melretro.SQLelements.Core.Services.Collectors.WMI
{
    internal class WMIOperatingSystem
    {
        public string OperatingSystem { get; private set; }
        public string Version { get; private set; }
        public string SystemDirectory { get; private set; }
        public short ServicePackMajorVersion { get; private set; }
        public short ServicePackMinorVersion { get; private set; }
        public string SystemName { get; private set; }
        
        private WMIOperatingSystem() { }

        public WMIOperatingSystem(WMIObjectProperties props)
        {
            // Two properties take a different name from the WMI property they come from:
            // OperatingSystem is read from Caption and SystemName from CSName. GetPropNames lists
            // the WMI names.
            OperatingSystem = props.GetString("Caption");
            Version = props.GetString("Version");
            SystemDirectory = props.GetString("SystemDirectory");
            ServicePackMajorVersion = props.GetInt16("ServicePackMajorVersion");
            ServicePackMinorVersion = props.GetInt16("ServicePackMinorVersion");
            SystemName = props.GetString("CSName");
        }

        internal static string[] GetPropNames()
        {
            return new string[] { "Caption", 
                                  "Version", 
                                  "SystemDirectory",
                                  "ServicePackMajorVersion",
                                  "ServicePackMinorVersion",
                                  "CSName" 
            };

        }
    }
}

/*
 * Holds one network-adapter-configuration WMI result: its description, Index, IP address and
 * whether IP is enabled, each read by name from WMIObjectProperties. The four names from
 * GetPropNames are exactly the ones the constructor reads.
 */
using System;
using System.Text;

namespace Melretro.SQLelements.Core.Services.Collectors.WMI
{
    internal class WMINetworkAdapterConfiguration
    {
        public string Description { get; private set; }
        public UInt32 Index { get; private set; }
        public string IPAddress { get; private set; }
        public bool IPEnabled { get; private set; }

        private WMINetworkAdapterConfiguration() { }

        public WMINetworkAdapterConfiguration(WMIObjectProperties props)
        {
            Description = props.GetString("Description");
            // WMINetworkAdapter also reads Index, so it is the field the two result types have in
            // common.
            Index = props.GetUInt32("Index");
            IPAddress = props.GetString("IPAddress");
            IPEnabled = props.GetBool("IPEnabled");
        }

        internal static string[] GetPropNames()
        {
            return new string[] {"Description", 
                                 "Index",
                                 "IPAddress",
                                 "IPEnabled" 
                                 };
        }
    }
}

/*
 * Holds one network-adapter WMI result whose values are read by name from WMIObjectProperties.
 * GetPropNames builds the query list from the Platform string of the SQL Server version, and the
 * constructor reads PhysicalAdapter even when that list leaves it out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melretro.SQLelements.Common.SqlServer;

namespace Melretro.SQLelements.Core.Services.Collectors.WMI
{
    internal class WMINetworkAdapter
    {
        public string Name { get; private set; }
        public string Caption { get; private set; }
        public string Description { get; private set; }
        public uint Index { get; private set; }
        public bool PhysicalAdapter { get; private set; }
        public string PNPDeviceID { get; private set; }

        private WMINetworkAdapter() { }

        public WMINetworkAdapter(WMIObjectProperties props)
        {
            Name = props.GetString("Name");
            Caption = props.GetString("Caption");
            Description = props.GetString("Description");
            Index = props.GetUInt32("Index");
            PhysicalAdapter = props.GetBool("PhysicalAdapter", true);
            PNPDeviceID = props.GetString("PNPDeviceID");
        }

        /// <summary>
        /// PhysicalAdapter is added only when Platform contains neither "Windows NT 5.1" nor
        /// "Windows NT 5.2", matched case-sensitively. A platform containing "Windows NT 5.2" gets
        /// five names; any other platform gets six.
        /// </summary>
        internal static string[] GetPropNames(SqlServerVersion ver)
        {
            var propsList = new List<string> {"Name", 
                                             "Caption",
                                             "Description",
                                             "Index",
                                             "PNPDeviceID"
                                             };
            if (!ver.Platform.Contains("Windows NT 5.1") && !ver.Platform.Contains("Windows NT 5.2"))
                propsList.Add("PhysicalAdapter");

            return propsList.ToArray();
        }
    }

}

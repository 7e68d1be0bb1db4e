/*
 * Gathers raw TCP/IP network interface counters from Win32_PerfRawData_Tcpip_NetworkInterface and
 * stores one wrapper per interface under its lowercased name. Each snapshot replaces the stored
 * entry for every name it contains and leaves other names in place. The batch is then forwarded to
 * the base enum collector, even when wrapping one of the objects failed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core.Services.Collectors.WMI;
using TracerX;

namespace Melretro.SQLelements.Core.Services.Collectors
{
    internal class WMIPerfNetworkInterfaceCollector : BaseWMIEnumCollector
    {
        private static Logger _logX = Logger.GetLogger("WMIPerfNetworkInterfaceCollector");

        private Dictionary<string, WMIPerfNetworkInterface> _adapters = new Dictionary<string, WMIPerfNetworkInterface>();
        /// <summary>
        /// A new read-only list is built from the dictionary values on each access, so it reflects
        /// the entries stored at that moment.
        /// </summary>
        public ReadOnlyCollection<WMIPerfNetworkInterface> Adapters
        {
            get 
            { 
                if(_adapters == null)
                {
                    return null;
                }
                if(_adapters.Values == null)
                {
                    return null;
                }
                return new ReadOnlyCollection<WMIPerfNetworkInterface>(_adapters.Values.ToList());
            }
        }

        public WMIPerfNetworkInterfaceCollector(SqlServerVersion ver, CollectorState state)
            : base(ver, "Win32_PerfRawData_Tcpip_NetworkInterface", WMIPerfNetworkInterface.GetPropNames(), state)
        {
            RetryOnError = false;
        }


        protected override void AddSnapshot(List<WMIObjectProperties> wmiObjects)
        {
            try
            {
                foreach(WMIObjectProperties wmiPerf in wmiObjects)
                {
                    WMIPerfNetworkInterface wmiPerfNetworkInterface = new WMIPerfNetworkInterface(wmiPerf);

                    string adapterName = wmiPerfNetworkInterface.Name.ToLower();

                    // Removing an existing entry before Add keeps a repeated name from throwing,
                    // so the latest counters for an interface win. Names that differ only in case
                    // share one key.
                    if(_adapters.ContainsKey(adapterName))
                    {
                        _adapters.Remove(adapterName);
                    }
                    _adapters.Add(adapterName, wmiPerfNetworkInterface);
                }
            }
            catch(Exception err)
            {
                _logX.Error(err);
            }

            base.AddSnapshot(wmiObjects);
        }
    }
}

/*
 * Collects Win32_NetworkAdapterConfiguration WMI objects and keeps only the configurations with IP
 * enabled, keyed by their Description text. Each batch arrives through AddSnapshot from the base
 * enum collector. It is filtered into the dictionary and then forwarded unchanged to the base
 * implementation.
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
    internal class WMINetworkAdapterConfigCollector : BaseWMIEnumCollector
    {
        private static Logger _logX = Logger.GetLogger("WMINetworkAdapterConfigCollector");

        private Dictionary<string, WMINetworkAdapterConfiguration> _configs = new Dictionary<string, WMINetworkAdapterConfiguration>();
        /// <summary>
        /// Returns a new read-only list of the stored configurations on each call, so a later
        /// snapshot does not change a list already handed out.
        /// </summary>
        public ReadOnlyCollection<WMINetworkAdapterConfiguration> Configs
        {
            get 
            { 
                if(_configs == null)
                {
                    return null;
                }
                if(_configs.Values == null)
                {
                    return null;
                }
                return new ReadOnlyCollection<WMINetworkAdapterConfiguration>(_configs.Values.ToList());
            }
        }

        public WMINetworkAdapterConfigCollector(SqlServerVersion ver, CollectorState state)
            : base(ver, "Win32_NetworkAdapterConfiguration", WMINetworkAdapterConfiguration.GetPropNames(), state)
        {
            RetryOnError = false;
        }


        protected override void AddSnapshot(List<WMIObjectProperties> wmiObjects)
        {
            try
            {
                foreach(WMIObjectProperties wmiPerf in wmiObjects)
                {
                    WMINetworkAdapterConfiguration wmiPerfNetworkInterface = new WMINetworkAdapterConfiguration(wmiPerf);
                    if(wmiPerfNetworkInterface.IPEnabled)
                    {
                        // Two configurations with the same Description make Add throw, whether
                        // they come in one batch or in separate snapshots. The exception is logged
                        // below and the remaining objects in the batch are skipped, while
                        // configurations already added stay.
                        _configs.Add(wmiPerfNetworkInterface.Description, wmiPerfNetworkInterface);
                    }                    
                }
            }
            catch(Exception err)
            {
                _logX.Error(err);
            }

            // This runs even after a logged failure, so the base class always receives the full
            // batch.
            base.AddSnapshot(wmiObjects);
        }
    }
}

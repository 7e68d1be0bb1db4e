/*
 * Collects Win32_NetworkAdapter WMI objects for the given SQL Server version and keeps only those
 * that the adapter wrapper reports as physical, keyed by their Index. The base enum collector runs
 * the query and passes each batch to AddSnapshot. AddSnapshot fills the dictionary and then hands
 * the same batch on to the base implementation.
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
    internal class WMINetworkAdapterCollector : BaseWMIEnumCollector
    {
        private static Logger _logX = Logger.GetLogger("WMINetworkAdapterConfigCollector");

        private Dictionary<int, WMINetworkAdapter> _networkAdapters = new Dictionary<int, WMINetworkAdapter>();
        /// <summary>
        /// Each call builds a new read-only list from the dictionary's current values. Callers
        /// therefore get a copy of the adapters stored at that moment, and a later snapshot does
        /// not change a list already handed out.
        /// </summary>
        public ReadOnlyCollection<WMINetworkAdapter> NetworkAdapters
        {
            get 
            { 
                if(_networkAdapters == null)
                {
                    return null;
                }
                if(_networkAdapters.Values == null)
                {
                    return null;
                }
                return new ReadOnlyCollection<WMINetworkAdapter>(_networkAdapters.Values.ToList());
            }
        }

        public WMINetworkAdapterCollector(SqlServerVersion ver, CollectorState state)
            : base(ver, "Win32_NetworkAdapter", WMINetworkAdapter.GetPropNames(ver), state)
        {
            RetryOnError = false;
        }


        protected override void AddSnapshot(List<WMIObjectProperties> wmiObjects)
        {
            try
            {
                foreach(WMIObjectProperties wmiPerf in wmiObjects)
                {
                    WMINetworkAdapter wmiPerfNetworkInterface = new WMINetworkAdapter(wmiPerf);
                    if(wmiPerfNetworkInterface.PhysicalAdapter)
                    {
                        // Add throws if an adapter with the same Index is already stored, for
                        // instance from an earlier snapshot. The catch below logs it, the rest of
                        // that batch is not processed, and adapters added before the failure stay.
                        _networkAdapters.Add((int)wmiPerfNetworkInterface.Index, wmiPerfNetworkInterface);
                    }                                    
                }
            }
            catch(Exception err)
            {
                _logX.Error(err);
            }

            // This runs even after a logged failure, so the base class always receives the whole
            // batch.
            base.AddSnapshot(wmiObjects);
        }
    }
}

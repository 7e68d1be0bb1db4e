/*
 * Collects Win32_Processor WMI results through BaseWMIEnumCollector and keeps one WMIProcessor per
 * device. AddSnapshot turns each returned object into a WMIProcessor keyed by its lowercased
 * DeviceID, then passes the raw list on to the base class; Procs exposes the current set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core.Enums;
using Melretro.SQLelements.Core.Services.Collectors.WMI;
using Melretro.SQLelements.Repository;

namespace Melretro.SQLelements.Core.Services.Collectors
{
    internal class WMIProcessorCollector: BaseWMIEnumCollector
    {
        private static TracerX.Logger _logX = TracerX.Logger.GetLogger("WMIProcessorCollector");
        
        private Dictionary<string, WMIProcessor> _procs = new Dictionary<string, WMIProcessor>();

        public ReadOnlyCollection<WMIProcessor> Procs
        {
            get
            {
                if (this._procs == null)
                    return null;
                if (this._procs.Values == null)
                    return null;
                // ToList copies the values, so the returned collection does not change when later
                // snapshots update the dictionary.
                return new ReadOnlyCollection<WMIProcessor>(_procs.Values.ToList());
            }
        }

        public WMIProcessorCollector(SqlServerVersion ver, CollectorState state)
            : base(ver, "Win32_Processor", WMIProcessor.GetPropNames(), state)
        {
            RetryOnError = false;
        }

        protected override void AddSnapshot(List<WMIObjectProperties> wmiObjects)
        {
            try
            {
                WMIProcessor prop;
                string key;
                foreach (WMIObjectProperties props in wmiObjects)
                {
                    prop = new WMIProcessor(props);
                    // Keys are lowercased, so DeviceIDs that differ only in case share one entry.
                    // A matching entry is replaced, and entries for devices missing from a later
                    // snapshot are kept.
                    key = prop.DeviceID.ToLower();
                    if (this._procs.ContainsKey(key))
                        this._procs.Remove(key);
                    this._procs.Add(key, prop);
                }
            }
            catch (Exception ex)
            {
                _logX.Error(ex);
            }
            base.AddSnapshot(wmiObjects);
        }

    }
}

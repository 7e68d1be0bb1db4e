/*
 * Gathers raw logical-disk performance counters from Win32_PerfRawData_PerfDisk_LogicalDisk, one
 * wrapper per disk instance, keyed by the lowercased instance name. Each snapshot overwrites the
 * entries for the names it contains. After several snapshots the dictionary holds the latest
 * counters for each disk, along with any disk seen earlier but missing from later batches.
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
    internal class WMIPerfLogicalDiskCollector : BaseWMIEnumCollector
    {
        private static Logger _logX = Logger.GetLogger("WMIPerfLogicalDiskCollector");

        private Dictionary<string, WMIPerfLogicalDisk> _disks = new Dictionary<string, WMIPerfLogicalDisk>();
        public ReadOnlyCollection<WMIPerfLogicalDisk> Disks
        {
            get
            {
                if (_disks == null)
                {
                    return null;
                }
                if (_disks.Values == null)
                {
                    return null;
                }
                return new ReadOnlyCollection<WMIPerfLogicalDisk>(_disks.Values.ToList());
            }
        }

        public WMIPerfLogicalDiskCollector(SqlServerVersion ver, CollectorState state)
            : base(ver, "Win32_PerfRawData_PerfDisk_LogicalDisk", WMIPerfLogicalDisk.GetPropNames(), state)
        {
            RetryOnError = false;
        }


        protected override void AddSnapshot(List<WMIObjectProperties> wmiObjects)
        {
            try
            {
                foreach (WMIObjectProperties wmiPerf in wmiObjects)
                {
                    WMIPerfLogicalDisk wmiPerfLogicalDisk = new WMIPerfLogicalDisk(wmiPerf);

                    // Lowercasing the name makes the key case-insensitive, so the same disk
                    // reported with different casing maps to one entry. It also means the literal
                    // in the check below must be lowercase to match.
                    string diskName = wmiPerfLogicalDisk.Name.ToLower();

                    // Don't need it
                    if (String.Compare(diskName, "_total\\") == 0)
                    {
                        // The aggregate instance is skipped, so only individual disks are stored.
                        continue;
                    }
                    // Removing an existing entry before Add lets a newer snapshot replace the
                    // stored counters instead of Add throwing on a duplicate key.
                    if (_disks.ContainsKey(diskName))
                    {
                        _disks.Remove(diskName);
                    }
                    _disks.Add(diskName, wmiPerfLogicalDisk);
                }
            }
            catch (Exception err)
            {
                _logX.Error(err);
            }

            base.AddSnapshot(wmiObjects);
        }
    }
}

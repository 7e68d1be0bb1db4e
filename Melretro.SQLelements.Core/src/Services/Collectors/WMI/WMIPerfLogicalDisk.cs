/*
 * Holds one logical-disk performance WMI result: the disk name plus five WMIPerfCounter objects,
 * each built by GetWMICounter from a PerformanceMetric value. Each counter is exposed as its own
 * property and is also kept, in construction order, in a list that Counters wraps read-only.
 * GetPropNames requests the counter properties together with frequency and timestamp properties
 * that the constructor does not read by name.
 */
using System.Collections.Generic;
using System.Text;
using Melretro.SQLelements.Core.Enums;

namespace Melretro.SQLelements.Core.Services.Collectors.WMI
{
    internal class WMIPerfLogicalDisk
    {
        public string Name { get; private set; }
        public WMIPerfCounter DiskReadsPerSec { get; private set; }
        public WMIPerfCounter DiskWritesPerSec { get; private set; }
        public WMIPerfCounter AvgDiskQueueLength { get; private set; }
        public WMIPerfCounter PercentDiskTime { get; private set; }
        public WMIPerfCounter PercentIdleTime { get; private set; }

        private List<WMIPerfCounter> _counterList = new List<WMIPerfCounter>();
        
        private WMIPerfLogicalDisk() { }

        public WMIPerfLogicalDisk(WMIObjectProperties props)
        {
            // A trailing backslash is appended, so "C:" becomes "C:\". A null name becomes just
            // "\", because string concatenation treats null as empty.
            Name = props.GetString("Name") + "\\";

            _counterList.Add(DiskReadsPerSec = props.GetWMICounter(PerformanceMetric.DiskReadsPerSec));
            _counterList.Add(DiskWritesPerSec = props.GetWMICounter(PerformanceMetric.DiskWritesPerSec));
            _counterList.Add(AvgDiskQueueLength = props.GetWMICounter(PerformanceMetric.AvgDiskQueueLength));
            _counterList.Add(PercentDiskTime = props.GetWMICounter(PerformanceMetric.PercentDiskTime));
            _counterList.Add(PercentIdleTime = props.GetWMICounter(PerformanceMetric.PercentIdleTime));           
        }

        /// <summary>
        /// Each call returns a new read-only wrapper over the same list. The counters appear in the
        /// order the constructor added them: reads, writes, queue length, disk time, idle time.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<WMIPerfCounter> Counters
        {
            get
            {
                if (_counterList == null)
                    return null;
                return new System.Collections.ObjectModel.ReadOnlyCollection<WMIPerfCounter>(_counterList);
            }
        }


        internal static string[] GetPropNames()
        {
            return new string[] {"Name", 
                                 "DiskReadsPerSec",
                                 "DiskWritesPerSec",
                                 "AvgDiskQueueLength",
                                 "PercentDiskTime",
                                 "PercentIdleTime",
                                 "Frequency_PerfTime",
                                 "Frequency_Sys100NS",
                                 "Timestamp_PerfTime",
                                 "Timestamp_Sys100NS" 
                                };
        }
    }
}

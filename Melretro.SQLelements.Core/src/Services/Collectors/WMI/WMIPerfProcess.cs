/*
 * Wraps one per-process sample obtained through WMIObjectProperties: the process name plus
 * counters for process ID, processor time and working set, each fetched by its PerformanceMetric
 * and also exposed through Counters.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Ext;

#endregion

namespace Melretro.SQLelements.Core.Services.Collectors.WMI
{
    using SQLelements.Core.Enums;

    internal class WMIPerfProcess
    {
        public String Name { get; private set; }
        public WMIPerfCounter IDProcess { get; private set; }
        public WMIPerfCounter PercentProcessorTime { get; private set; }
        public WMIPerfCounter WorkingSet { get; private set; }

        private List<WMIPerfCounter> _counterList = new List<WMIPerfCounter>();

        private WMIPerfProcess()
        {
        }

        public WMIPerfProcess(WMIObjectProperties props)
        {
            Name = props.GetString("Name");
            // Each counter is also appended to _counterList, so Counters yields them in this
            // order: IDProcess, PercentProcessorTime, WorkingSet.
            _counterList.Add(IDProcess = props.GetWMICounter(PerformanceMetric.IDProcess));
            _counterList.Add(PercentProcessorTime = props.GetWMICounter(PerformanceMetric.PercentProcessorTime));
            _counterList.Add(WorkingSet = props.GetWMICounter(PerformanceMetric.WorkingSet));
        }

        public ReadOnlyCollection<WMIPerfCounter> Counters
        {
            get
            {
                // _counterList is never assigned null in this class, so a read-only view over the
                // live list is returned.
                return _counterList == null ? null : new ReadOnlyCollection<WMIPerfCounter>(_counterList);
            }
        }

        internal static String[] GetPropNames()
        {
            // Both timestamp and frequency pairs are requested because WMIPerfCounter picks the
            // PerfTime or the Sys100NS pair depending on the counter type.
            return new[]
                {
                    "Name", "IDProcess", "PercentProcessorTime", "WorkingSet",
                    "Frequency_PerfTime", "Frequency_Sys100NS",
                    "Timestamp_PerfTime", "Timestamp_Sys100NS"
                };
        }
    }
}

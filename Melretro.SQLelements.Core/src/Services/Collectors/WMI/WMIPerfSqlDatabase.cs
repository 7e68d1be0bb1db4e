/*
 * Wraps one database's name and its transactions-per-second counter read through
 * WMIObjectProperties, exposing the counter both by property and through Counters.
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

    internal class WMIPerfSqlDatabase
    {
        public String Name { get; private set; }
        public WMIPerfCounter TransactionsPerSec { get; private set; }

        private List<WMIPerfCounter> _counterList = new List<WMIPerfCounter>();

        private WMIPerfSqlDatabase()
        {
        }

        public WMIPerfSqlDatabase(WMIObjectProperties props)
        {
            Name = props.GetString("Name");
            _counterList.Add(TransactionsPerSec = props.GetWMICounter(PerformanceMetric.DatabaseTransactionsPerSec));
        }

        public ReadOnlyCollection<WMIPerfCounter> Counters
        {
            get
            {
                // Read-only view over the live list, which holds only TransactionsPerSec.
                return _counterList == null ? null : new ReadOnlyCollection<WMIPerfCounter>(_counterList);
            }
        }

        internal static String[] GetPropNames()
        {
            // Only the PerfTime timestamp and frequency are requested alongside the name and the
            // counter.
            return new[]
                {
                    "Name", "TransactionsPerSec", "Frequency_PerfTime", "Timestamp_PerfTime"
                };
        }
    }
}

/*
 * Wraps instance-wide statistics read through WMIObjectProperties: counters for logins and logouts
 * per second, transactions and user connections. Each is fetched by its PerformanceMetric and
 * collected in Counters. Unlike the process and database wrappers, it has no Name, because it
 * reads no name property.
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

    internal class WMIPerfSqlGeneralStats
    {
        public WMIPerfCounter LoginsPerSec { get; private set; }
        public WMIPerfCounter LogoutsPerSec { get; private set; }
        public WMIPerfCounter Transactions { get; private set; }
        public WMIPerfCounter UserConnections { get; private set; }

        private List<WMIPerfCounter> _counterList = new List<WMIPerfCounter>();

        private WMIPerfSqlGeneralStats()
        {
        }

        public WMIPerfSqlGeneralStats(WMIObjectProperties props)
        {
            // Counters returns them in this order: logins, logouts, transactions, user
            // connections.
            _counterList.Add(LoginsPerSec = props.GetWMICounter(PerformanceMetric.InstanceLoginsPerSec));
            _counterList.Add(LogoutsPerSec = props.GetWMICounter(PerformanceMetric.InstanceLogoutsPerSec));
            _counterList.Add(Transactions = props.GetWMICounter(PerformanceMetric.InstanceTransactions));
            _counterList.Add(UserConnections = props.GetWMICounter(PerformanceMetric.InstanceUserConnections));
        }

        public ReadOnlyCollection<WMIPerfCounter> Counters
        {
            get
            {
                // Read-only view over the live list of the four counters.
                return _counterList == null ? null : new ReadOnlyCollection<WMIPerfCounter>(_counterList);
            }
        }

        internal static String[] GetPropNames()
        {
            // No Name is requested, only the four counters and the PerfTime timestamp and
            // frequency.
            return new[]
                {
                    "LoginsPerSec", "LogoutsPerSec", "Transactions", "UserConnections",
                    "Frequency_PerfTime", "Timestamp_PerfTime"
                };
        }
    }
}

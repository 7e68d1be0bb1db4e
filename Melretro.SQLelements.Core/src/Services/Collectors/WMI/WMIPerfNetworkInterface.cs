/*
 * Holds one network-interface performance WMI result: the interface name and four WMIPerfCounter
 * objects for bytes and packets sent and received, each built by GetWMICounter from a
 * PerformanceMetric. Counters exposes them read-only in construction order. Unlike the disk class,
 * this class stores the name as read, with no suffix.
 */
using System.Collections.Generic;
using System.Text;
using Melretro.SQLelements.Core.Enums;

namespace Melretro.SQLelements.Core.Services.Collectors.WMI
{
    internal class WMIPerfNetworkInterface
    {
        public string Name { get; private set; }
        public WMIPerfCounter BytesSentPerSec { get; private set; }
        public WMIPerfCounter BytesReceivedPerSec { get; private set; }
        public WMIPerfCounter PacketsSentPerSec { get; private set; }
        public WMIPerfCounter PacketsReceivedPerSec { get; private set; }

        private List<WMIPerfCounter> _counterList = new List<WMIPerfCounter>();

        private WMIPerfNetworkInterface() { }

        public WMIPerfNetworkInterface(WMIObjectProperties props)
        {
            Name = props.GetString("Name");

            _counterList.Add(BytesSentPerSec = props.GetWMICounter(PerformanceMetric.BytesSentPerSec));
            _counterList.Add(BytesReceivedPerSec = props.GetWMICounter(PerformanceMetric.BytesReceivedPerSec));
            _counterList.Add(PacketsSentPerSec = props.GetWMICounter(PerformanceMetric.PacketsSentPerSec));
            _counterList.Add(PacketsReceivedPerSec = props.GetWMICounter(PerformanceMetric.PacketsReceivedPerSec));
        }

        /// <summary>
        /// Each call wraps the same list afresh, in the order bytes sent, bytes received, packets
        /// sent, packets received.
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

        /// <summary>
        /// Eight names are requested. Description is queried but the constructor does not read it,
        /// and only the PerfTime frequency and timestamp are included, not the Sys100NS pair that
        /// the disk class requests.
        /// </summary>
        internal static string[] GetPropNames()
        {
            return new string[] {"Name", 
                                 "Description",
                                 "BytesSentPerSec",
                                 "BytesReceivedPerSec",
                                 "PacketsSentPerSec",
                                 "PacketsReceivedPerSec",
                                 "Frequency_PerfTime",
                                 "Timestamp_PerfTime"
                                };
        }
    }
}

namespace Melretro.SQLelements.Core.Services.Collectors
{
    using System;
    using System.Collections.Generic;

    using Melretro.SQLelements.Core.Services.Collectors.WMI;

    using TracerX;

    /// <summary>
    /// Collects information about the computer system.
    /// </summary>
    internal class WMIComputerSystemCollector : BaseWMIEnumCollector
    {
        /// <summary>
        /// Gets system computer information.
        /// </summary>
        public WMIComputerSystem CsInfo
        {
            get
            {
                // The value is null if AddSnapshot never received an object or if building the
                // WMIComputerSystem threw an exception.
                if (_csInfo == null)
                {
                    // Here is some additional error checking for cases where the collector deems Done without actually getting all snapshots.
                    return null;
                }

                return _csInfo;
            }
        }

        private WMIComputerSystem _csInfo;

        /// <summary>
        /// Initializes a new instance of the <see cref="WMIComputerSystemCollector"/> class.
        /// </summary>
        /// <param name="ver">The SQL Server version.</param>
        /// <param name="state">The initial collector state.</param>
        /// <param name="vmajor">The major Windows version.</param>
        public WMIComputerSystemCollector(Melretro.SQLelements.Common.SqlServer.SqlServerVersion ver, CollectorState state, int vmajor) :
            base(ver, "Win32_ComputerSystem", WMIComputerSystem.GetPropNames(vmajor), state)
        {
            // Retrying after an error is turned off for this collector.
            this.RetryOnError = false;
        }

        /// <summary>
        /// Adds snapshots to the collection.  Should be overridden to add snapshots to derived class data structures.
        /// </summary>
        /// <param name="wmiObjects">The wmi objects.</param>
        protected override void AddSnapshot(List<WMIObjectProperties> wmiObjects)
        {
            try
            {
                // Only the first object returned is used. Any further objects are ignored.
                foreach (var proc in wmiObjects)
                {
                    // We requested one instance which will have been returned
                    _csInfo = new WMIComputerSystem(proc);
                    break;
                }
            }
            catch (Exception ex)
            {
                // A failure while building the snapshot is logged and swallowed, leaving _csInfo
                // null. The base AddSnapshot still runs.
                _logX.Error(ex);
            }

            // The base class receives every object, whether or not building the local snapshot
            // succeeded.
            base.AddSnapshot(wmiObjects);
        }

        private static Logger _logX = Logger.GetLogger("WMIComputerSystemCollector");
    }
}

/*
 * Reads the Win32_OperatingSystem WMI class and keeps a wrapper around the first object of each
 * batch as the operating system details, replacing what the previous snapshot stored. The batch
 * then goes on to the base collector.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core.Services.Collectors.WMI;
using TracerX;

namespace Melretro.SQLelements.Core.Services.Collectors
{
    internal class WMIOperatingSystemCollector : BaseWMIEnumCollector
    {
        private static Logger _logX = Logger.GetLogger("WMIOperatingSystemCollector");

        private WMIOperatingSystem _osInfo;

        /// <summary>
        /// This is null until a snapshot with at least one object has been wrapped without error.
        /// If wrapping fails, the previous value stays.
        /// </summary>
        public WMIOperatingSystem OsInfo
        {
            get
            {
                if(_osInfo == null) return null;

                return _osInfo;
            }
        }

        public WMIOperatingSystemCollector(SqlServerVersion ver, CollectorState state)
            : base(ver, "Win32_OperatingSystem", WMIOperatingSystem.GetPropNames(), state)
        {
            RetryOnError = false;
        }


        protected override void AddSnapshot(List<WMIObjectProperties> wmiObjects)
        {
            try
            {
                foreach(WMIObjectProperties wmiPerf in wmiObjects)
                {
                    _osInfo = new WMIOperatingSystem(wmiPerf);
                    // Only the first object is used, and any further objects in the batch are
                    // ignored.
                    break;
                }
            }
            catch(Exception err)
            {
                _logX.Error(err);
            }

            base.AddSnapshot(wmiObjects);
        }
    }
}

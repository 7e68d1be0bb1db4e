/*
 * Reads the SQL Server general statistics performance counters through WMI and keeps the wrapper
 * built from the first object of each snapshot, replacing the earlier one. A static helper builds
 * the WMI class name from the instance string before the base collector is constructed. Each batch
 * is passed on to the base implementation after it has been read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core.Services.Collectors.WMI;
using TracerX;

namespace Melretro.SQLelements.Core.Services.Collectors
{
    internal class WMIPerfSqlGeneralStatsCollector : BaseWMIEnumCollector
    {
        private static Logger _logX = Logger.GetLogger("WMIPerfSqlGeneralStatsCollector");

        private WMIPerfSqlGeneralStats _stats;
        /// <summary>
        /// This is null until a snapshot with at least one object has been wrapped. If wrapping
        /// fails, the previous value stays.
        /// </summary>
        public WMIPerfSqlGeneralStats Stats
        {
            get
            {
                return _stats;
            }
        }

        public WMIPerfSqlGeneralStatsCollector(SqlServerVersion ver, CollectorState state, string instance)
            : base(ver, GetClassName(instance), WMIPerfSqlGeneralStats.GetPropNames(), state)
        {
            RetryOnError = false;
        }


        protected override void AddSnapshot(List<WMIObjectProperties> wmiObjects)
        {
            try
            {
                foreach(WMIObjectProperties wmiPerf in wmiObjects)
                {
                    _stats = new WMIPerfSqlGeneralStats(wmiPerf);
                    // Only the first object is used, and any others in the batch are ignored.
                    break;
                }
            }
            catch(Exception err)
            {
                _logX.Error(err);
            }

            base.AddSnapshot(wmiObjects);
        }

        /// <summary>
        /// For example, "SERVERFOO\INST1" yields
        /// "Win32_PerfRawData_MSSQLINST1_MSSQLINST1GeneralStatistics". Any string without a
        /// backslash yields "Win32_PerfRawData_MSSQLSERVER_SQLServerGeneralStatistics".
        /// </summary>
        private static string GetClassName(string instance)
        {
            string className = "Win32_PerfRawData_?GeneralStatistics";
            // If a named instance, instance will be a backslash delimited stirng i.e. SERVERFOO\INST1
            // Otherwise, instance is just the service name, i.e. MSSQLSERVER
            if (!instance.Contains('\\'))
            {
                className = className.Replace("?", "MSSQLSERVER_SQLServer");
            }
            else
            {
                string[] parts = instance.Split('\\');
                className = className.Replace("?", String.Format("MSSQL{0}_MSSQL{0}", parts[1]));
            }

            return className;
        }
    }
}

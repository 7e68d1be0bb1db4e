/*
 * Collects per-database SQL Server performance counters through WMI, keyed by database name. The
 * WMI class name depends on the instance, so a static helper builds it while the base constructor
 * is called. Each snapshot wraps every object, skips the aggregate and resource-database
 * instances, and replaces stored entries with the same name. It then forwards the whole batch to
 * the base enum collector.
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
    internal class WMIPerfSqlDatabaseCollector : BaseWMIEnumCollector
    {
        private static Logger _logX = Logger.GetLogger("WMIPerfSqlDatabaseCollector");

        private Dictionary<string, WMIPerfSqlDatabase> _databases = new Dictionary<string, WMIPerfSqlDatabase>();
        public ReadOnlyCollection<WMIPerfSqlDatabase> Databases
        {
            get 
            { 
                if(_databases == null)
                {
                    return null;
                }
                if(_databases.Values == null)
                {
                    return null;
                }
                return new ReadOnlyCollection<WMIPerfSqlDatabase>(_databases.Values.ToList());
            }
        }

        /// <summary>
        /// The instance string is used only by GetClassName. It must not be null, because
        /// GetClassName calls Contains on it.
        /// </summary>
        public WMIPerfSqlDatabaseCollector(SqlServerVersion ver, CollectorState state, string instance)
            : base(ver, GetClassName(instance), WMIPerfSqlDatabase.GetPropNames(), state)
        {
            RetryOnError = false;
        }


        protected override void AddSnapshot(List<WMIObjectProperties> wmiObjects)
        {
            try
            {
                foreach(WMIObjectProperties wmiPerf in wmiObjects)
                {
                    WMIPerfSqlDatabase wmiPerfSqlDatabase = new WMIPerfSqlDatabase(wmiPerf);

                    // Both names are compared ignoring case.
                    if(String.Compare(wmiPerfSqlDatabase.Name, "_total", true) == 0 ||                       
                        String.Compare(wmiPerfSqlDatabase.Name, "mssqlsystemresource", true) == 0)
                    {
                        continue;
                    }
                    // Unlike the disk and network collectors, this key is the name exactly as
                    // reported. The dictionary's default comparer therefore treats names that
                    // differ only in case as separate entries.
                    if(_databases.ContainsKey(wmiPerfSqlDatabase.Name))
                    {
                        _databases.Remove(wmiPerfSqlDatabase.Name);
                    }
                    _databases.Add(wmiPerfSqlDatabase.Name, wmiPerfSqlDatabase);
                }
            }
            catch(Exception err)
            {
                _logX.Error(err);
            }

            base.AddSnapshot(wmiObjects);
        }

        /// <summary>
        /// For example, "SERVERFOO\INST1" splits into "SERVERFOO" and "INST1", which gives
        /// "Win32_PerfRawData_MSSQLINST1_MSSQLINST1Databases". Any string without a backslash gives
        /// "Win32_PerfRawData_MSSQLSERVER_SQLServerDatabases", whatever its text. Only the second
        /// backslash-separated part is used.
        /// </summary>
        private static string GetClassName(string instance)
        {
            string className = "Win32_PerfRawData_?Databases";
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

/*
 * Gathers raw per-process counters from Win32_PerfRawData_PerfProc_Process, keeping only processes
 * whose lowercased name contains "sqlservr", keyed by process ID. Each snapshot replaces the
 * stored counters for the process IDs it reports and keeps the others. The complete batch is still
 * passed on to the base enum collector afterwards.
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
    internal class WMIPerfProcessCollector : BaseWMIEnumCollector
    {
        private static Logger _logX = Logger.GetLogger("WMIPerfProcessCollector");

        private Dictionary<int, WMIPerfProcess> _processes = new Dictionary<int, WMIPerfProcess>();
        public ReadOnlyCollection<WMIPerfProcess> Processes
        {
            get 
            { 
                if(_processes == null)
                {
                    return null;
                }
                if(_processes.Values == null)
                {
                    return null;
                }
                return new ReadOnlyCollection<WMIPerfProcess>(_processes.Values.ToList());
            }
        }

        public WMIPerfProcessCollector(SqlServerVersion ver, CollectorState state)
            : base(ver, "Win32_PerfRawData_PerfProc_Process", WMIPerfProcess.GetPropNames(), state)
        {
            RetryOnError = false;
        }


        protected override void AddSnapshot(List<WMIObjectProperties> wmiObjects)
        {
            try
            {
                foreach(WMIObjectProperties wmiPerf in wmiObjects)
                {
                    WMIPerfProcess wmiPerfProcess = new WMIPerfProcess(wmiPerf);

                    string processName = wmiPerfProcess.Name.ToLower();

                    // This is a substring match, so several matching processes, each with its own
                    // ID, can be stored at once.
                    if(processName.Contains("sqlservr"))
                    {
                        // The raw IDProcess counter value is cast to int to form the key. A
                        // process ID seen in an earlier snapshot is removed first, so Add does not
                        // throw and the newer counters replace the older ones.
                        if(_processes.ContainsKey((int)wmiPerfProcess.IDProcess.Raw))
                        {
                            _processes.Remove((int)wmiPerfProcess.IDProcess.Raw);
                        }
                        _processes.Add((int)wmiPerfProcess.IDProcess.Raw, wmiPerfProcess);
                    }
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

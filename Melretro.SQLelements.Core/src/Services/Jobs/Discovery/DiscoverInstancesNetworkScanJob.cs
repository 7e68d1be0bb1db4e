/*
 * Scans configured IPv4 ranges for SQL Server instances and passes every name it finds to
 * DiscoverIoManager. SubJobPerform walks each enabled range and builds one WorkItemStatus per
 * address. Through StartScanIP it sends an SQL Browser (SSRP) UDP probe and queues TCP and
 * host-level probes on a WorkQueue that runs at most five items at once. The host-level probes
 * form a chain: WMI can hand off to Registry or SCM, and Registry to SCM, on paths where their own
 * attempt ended without results. TCP hits on ports other than 1433 are held on the status and
 * written only when that chain ends, while an SSRP reply marks the address Completed so later
 * probes skip it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using BlackHen.Threading;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Core.Repository;
using Microsoft.Win32;
using TracerX;

namespace Melretro.SQLelements.Core.Services.Jobs.Discovery
{
    /// <summary>
    /// SubJobPerform creates the queue, status map and SSRP client that the callbacks and nested
    /// work items share for one run; Dispose releases the SSRP client.
    /// </summary>
    internal class DiscoverInstancesNetworkScanJob:DiscoverInstancesBaseJob,IDisposable
    {
        private static readonly Logger logX = Logger.GetLogger("DiscoverInstancesNetworkScanJob");
        /// <summary>
        /// Receives every discovered instance name; SubJobPerform fetches the instance again and
        /// calls Initialize before any probe starts.
        /// </summary>
        private DiscoverIoManager _iomanager=DiscoverIoManager.Instance;
        private static readonly Dictionary<string,string> _discovered=new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        private WorkQueue scanQueue;
        private SsrpClient v4Client;
        /// <summary>
        /// One status per address for the current run. TryAdd in SubJobPerform means an address
        /// that appears in overlapping ranges is probed only once, and OnInstanceDiscovered maps
        /// SSRP replies back to their status through this map.
        /// </summary>
        private ConcurrentDictionary<IPAddress, WorkItemStatus> _statusMap;
        /// <summary>
        /// Enabled ports from the repository. If loading them throws, this stays null and
        /// SubJobPerform turns off TCP probing for every range.
        /// </summary>
        private List<DiscoverPort> _portRanges;
        /// <summary>
        /// Probe switches and credentials copied from one DiscoverIpRange; a single instance is
        /// shared by the status of every address in that range.
        /// </summary>
        internal class DiscoverConfig {
            public bool ScanBrowser { get; set; }
            public bool ScanTcp { get; set; }
            public bool ScanRegistry { get; set; }
            public bool ScanWmi { get; set; }
            public bool ScanScm { get; set; }
            public string UserName { get; set; }
            public string Password { get; set; }
        }
        /// <summary>
        /// Per-address state shared by the TCP, WMI, Registry and SCM work items, the TCP
        /// completion callback and the SSRP callback, which can run on different threads. The flags
        /// use Interlocked and the held-instance map is guarded by diclock.
        /// </summary>
        internal class WorkItemStatus {
            // Going for a 100% thread safe context object
            private readonly object diclock=new object();
            private long completed;
            private long pinged;
            private long ping_completed;

            public DiscoverConfig config;
            public WorkQueue queue;
            public string computerName;

            /// <summary>
            /// TCP-found names keyed by port, held until the host-level chain ends. Null until the
            /// first add and again after WriteMissingInstances flushes it.
            /// </summary>
            private Dictionary<int, string> missingInstance;
            /// <summary>
            /// Once true, AddMissingInstance writes names straight to the manager instead of
            /// holding them.
            /// </summary>
            private bool missingWritten;
            public bool HaveMissingInstances
            {
                get
                {
                    // Monitor.Enter sets lockTaken only when the lock is acquired, so the finally
                    // block releases diclock only if it is actually held; every member below uses
                    // this pattern.
                    var lockTaken = false;
                    try
                    {
                        Monitor.Enter(diclock, ref lockTaken);
                        return missingInstance != null && missingInstance.Count > 0;
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(diclock);
                        }
                    }
                }
            }
            /// <summary>
            /// Before the flush, the name is held by port. After the flush, a late TCP result is
            /// written at once so it is not lost. Dictionary.Add throws ArgumentException if the
            /// same port is already held.
            /// </summary>
            public void AddMissingInstance(int port, string name)
            {
                var lockTaken = false;
                try
                {
                    Monitor.Enter(diclock, ref lockTaken);
                    if (missingWritten)
                    {
                        DiscoverIoManager.Instance.AddInstance(name);
                        return;
                    }
                    if (missingInstance == null)
                        missingInstance = new Dictionary<int, string>();
                    missingInstance.Add(port,name );
                }
                finally
                {
                    if (lockTaken) 
                    { 
                        Monitor.Exit(diclock); 
                    }
                }
            }
            /// <summary>
            /// Reports whether a name is held for the port; false when nothing has been held or the
            /// map was already flushed.
            /// </summary>
            public bool IsMissingInstance(int port)
            {
                var lockTaken = false;
                try
                {
                    Monitor.Enter(diclock, ref lockTaken);
                    return missingInstance != null && missingInstance.ContainsKey(port);
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(diclock);
                    }
                }
            }
            /// <summary>
            /// Drops a held name for the port; does nothing when the map is null or the port is
            /// absent.
            /// </summary>
            public void RemoveMissingInstance(int port)
            {
                var lockTaken = false;
                try
                {
                    Monitor.Enter(diclock, ref lockTaken);
                    if (missingInstance == null)
                        return;
                    if (missingInstance.ContainsKey(port))
                        missingInstance.Remove(port);
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(diclock);
                    }
                }
            }
            /// <summary>
            /// Called at each end of the host-level chain. It does nothing when Completed is set,
            /// because the SSRP reply already supplied a name for this address. Otherwise it sets
            /// missingWritten and writes the held names. A repeat call finds the map null and
            /// writes nothing more.
            /// </summary>
            public void WriteMissingInstances()
            {
                if(Completed) return;
                var lockTaken = false;
                try
                {
                    Monitor.Enter(diclock, ref lockTaken);
                    missingWritten = true;
                    // Reading HaveMissingInstances takes diclock again while it is held here;
                    // Monitor locks are reentrant, so this does not block.
                    if(HaveMissingInstances)
                    {
                        foreach (var name in missingInstance.Values)
                            DiscoverIoManager.Instance.AddInstance(name);
                        missingInstance = null;
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(diclock);
                    }
                }
            }
            /// <summary>
            /// Set only by OnInstanceDiscovered in this code. Every probe checks it first and stops
            /// early when it is set.
            /// </summary>
            public bool Completed
            {
                get { return Interlocked.Read(ref completed) == 1; }
                // The comparand is the opposite of the new value, so true moves 0 to 1 and false
                // moves 1 to 0; setting the value it already holds changes nothing.
                set { Interlocked.CompareExchange(ref completed, value?1:0, value?0:1 ); }
            }
            /// <summary>
            /// Stays false until something assigns Pinged. Until then, probes treat the host as not
            /// ruled out.
            /// </summary>
            public bool PingCompleted
            {
                get { return Interlocked.Read(ref ping_completed) == 1; }
            }
            public bool Pinged
            {
                // Because of this guard, probes test PingCompleted && !Pinged to detect a negative
                // result rather than an unknown one.
                get { return PingCompleted && Interlocked.Read(ref pinged) == 1; }
                set
                {
                    // The first assignment records that a ping result exists, then pinged takes
                    // the given value if it held the opposite one.
                    Interlocked.CompareExchange(ref ping_completed, 1, 0);
                    Interlocked.CompareExchange(ref pinged, value ? 1 : 0, value ? 0 : 1);
                }
            }
        }
        internal class CheckDiscoveredInstance {
            internal string Name { get; set; }
            internal short Port { get; set; }
        }
        /// <summary>
        /// Base class for the probe work items. It copies credentials from the range config when
        /// constructed and supplies host-name lookups.
        /// </summary>
        internal abstract class CheckWorkItem : WorkItem
        {
            internal string UserId { get; set; }
            internal string Password { get; set; }
            protected IPAddress _address;
            protected WorkItemStatus _status;

            protected CheckWorkItem(IPAddress address, WorkItemStatus status)
            {
                _status = status;
                _address = address;
                UserId = _status.config.UserName;
                Password = _status.config.Password;
            }

            /// <summary>
            /// Prefers computerName from the shared status; otherwise it falls back to a reverse
            /// DNS lookup of the probed address.
            /// </summary>
            public string GetHostName()
            {
                if (!string.IsNullOrEmpty(_status.computerName)) return _status.computerName;
                return GetHostName(_address);
            }
            /// <summary>
            /// Forward DNS lookup that returns null, instead of throwing, on any failure.
            /// </summary>
            public static IPAddress[] Resolve(string name)
            {
                try
                {
                    return Dns.GetHostAddresses(name);
                }
                catch (Exception)
                {
                }
                return null;
            }
            /// <summary>
            /// Tries GetHostEntry, then the older GetHostByAddress, and finally the address's own
            /// text, so the result is never empty.
            /// </summary>
            public static string GetHostName(IPAddress address)
            {
                var ret = string.Empty;
                try
                {
                    ret = Dns.GetHostEntry(address).HostName;
                }
                catch { }
                if (string.IsNullOrEmpty(ret))
                {
                    try
                    {
                        ret = Dns.GetHostByAddress(address).HostName;
                    }
                    catch { }
                    if (string.IsNullOrEmpty(ret))
                        ret = address.ToString();
                }
                return ret;
            }
        }
        /// <summary>
        /// Starts an asynchronous version check on every enabled port of one address, then keeps
        /// its queue thread blocked until the completions have come back.
        /// </summary>
        internal class TcpCheckWorkItem : CheckWorkItem
        {
            private static Logger logX;
            private ManualResetEventSlim wait;
            /// <summary>
            /// Count of started checks whose completion callback has not run yet; the callback sets
            /// wait when it reaches zero.
            /// </summary>
            private long outstanding;
            private string hostName;
            private readonly List<DiscoverPort> ports;

            /// <summary>
            /// One static handler serves every TcpCheckWorkItem. args.State carries the item passed
            /// to BeginVersionTcp, and events with any other State are ignored.
            /// </summary>
            static TcpCheckWorkItem()
            {
                logX = Logger.GetLogger("TcpCheckWorkItem");
                PreDiscoveryCheck.OnPreDiscoveryCheckComplete += PreDiscoveryCheck_OnPreDiscoveryCheckComplete;
            }
            private static void PreDiscoveryCheck_OnPreDiscoveryCheckComplete(
                object sender, PreDiscoveryCheck.PreDiscoveryCheckCompleteEventArgs args)
            {
                var that = args.State as TcpCheckWorkItem;
                if (that == null)
                    return;

                // The decrement happens before the success checks, so failed or skipped results
                // still count down and let Perform stop waiting.
                if (Interlocked.Decrement(ref that.outstanding) <= 0L)
                    that.wait.Set();
                if (!args.IsSuccess)
                    return;
                if (that._status.Completed)
                    return;
                if (string.IsNullOrEmpty(args.Version))
                    return;

                // Port 1433 names the host alone, for example "HOST". Any other port gives
                // "host,port", for example "HOST,50123".
                string instance;
                if ( args.Port == 1433 )
                {
                    instance = that.GetHostName();
                }
                else
                {
                    instance = string.Format("{0},{1}", that.GetHostName(), args.Port);
                }
                var config = that._status.config;
                // Names on 1433, and all names when no host-level probe is configured, are written
                // at once. Other ports are held until the WMI/Registry/SCM chain ends without
                // naming instances.
                if (args.Port==1433 ||( !config.ScanWmi && !config.ScanRegistry && !config.ScanScm ))
                    DiscoverIoManager.Instance.AddInstance(instance);
                else
                    that._status.AddMissingInstance(args.Port, instance);

            }
            public TcpCheckWorkItem(IPAddress address, WorkItemStatus status, List<DiscoverPort> ports)
                : base(address, status)
            {
                this.ports = ports;
            }
            /// <summary>
            /// Returns at once if SSRP already answered for this address; otherwise wait is created
            /// before any check starts, because callbacks signal it.
            /// </summary>
            public override void Perform()
            {
                if (_status.Completed)
                    return;

                wait = new ManualResetEventSlim(false);
                try
                {
                    foreach (var port in ports)
                    {
                        // A null result means no check was started, so only non-null results are
                        // counted in outstanding.
                        var sc = PreDiscoveryCheck.BeginVersionTcp(_address.ToString(), port.Port , this);
                        if (sc != null)
                        {
                            Interlocked.Increment(ref outstanding);
                            // After an SSRP reply, no further ports are started; checks already
                            // started are still awaited below.
                            if (_status.Completed)
                                break;
                        }
                    }
                    var stopwatch = Stopwatch.StartNew();
                    // Each pass re-reads the count and waits up to 10 seconds, logging when that
                    // times out. It ends when the count is zero, the event is set, or Wait throws.
                    // Example: three checks start, callbacks take the count 3, 2, 1, 0, and the
                    // last callback sets wait.
                    while (true)
                    {
                        var current = Interlocked.Read(ref outstanding);
                        if (current <= 0)
                            break;
                        try
                        {
                            if (wait.Wait(10000))
                                break;
                        }
                        catch (Exception)
                        {
                            logX.DebugFormat("Exception waiting for {0} connections to complete.  Total wait time is {1}.", current, stopwatch.Elapsed);
                            break;
                        }
                        logX.DebugFormat("Waiting for {0} connections to complete.  Total wait time is {1}.", current, stopwatch.Elapsed);
                    }
                    stopwatch.Stop();
                }
                catch (Exception)
                { }
                finally
                {
                    // The event is disposed once waiting ends; any exception from disposal is
                    // swallowed.
                    if ( wait!=null)
                        try
                        {
                            wait.Dispose();
                        }
                        catch{ }
                }
            }
        }
        /// <summary>
        /// Reads the remote machine's service keys through the remote registry API. When that
        /// yields nothing it can pass the address on to SCM, or else end the chain.
        /// </summary>
        internal class RegistryCheckWorkItem : CheckWorkItem
        {
            private WindowsImpersonationContext impContext;
            public RegistryCheckWorkItem(IPAddress address, WorkItemStatus status)
                : base(address, status)
            {
            }

            public override void Perform()
            {
                if (_status.Completed) {
                    LOGX.DebugFormat("Discovery job (Registry) skipped due because another probe was successful {0}", _address);
                    return;
                }
                // A negative ping ends the chain here, so held TCP names are flushed before
                // returning.
                if (_status.PingCompleted && !_status.Pinged)
                {
                    LOGX.DebugFormat("Discovery job (Registry) skipped due to negative ping for {0}", _address);
                    _status.WriteMissingInstances();
                    return;
                }

                using (LOGX.DebugCall("Perform " + _address.ToString()))
                {
                    RegistryKey remoteKey = null;
                    RegistryKey subKey = null;
                    string instanceKey = "";
                    string computerName = "";
                    bool addSrvs = false;
                    var iomanager = DiscoverIoManager.Instance;
                    var found = 0;
                    var addr = _address.ToString();
                    try
                    {
                        try
                        {
                            // Impersonation is used only when both a user name and a password are
                            // set; it is undone in the finally block.
                            if (!String.IsNullOrEmpty(UserId) && !String.IsNullOrEmpty(Password))
                                impContext = AuthenticationHelper.ImpersonateRemoteUser(UserId, Password);
                            remoteKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, addr);
                            try
                            {
                                // The computer name comes from ActiveComputerName; access denial
                                // is ignored and the DNS-based name is used instead.
                                subKey = remoteKey.OpenSubKey(
                                    "SYSTEM\\ControlSet001\\Control\\ComputerName\\ActiveComputerName");
                                computerName = subKey.GetValue("ComputerName").ToString();
                                SafeClose(ref subKey);
                            }
                            catch (UnauthorizedAccessException)
                            {
                            }
                            if (string.IsNullOrEmpty(computerName))
                                computerName = GetHostName();
                            //get sql server instances
                            var listbase = "SYSTEM\\CurrentControlSet\\Services";
                            subKey = remoteKey.OpenSubKey(listbase);
                            if (subKey != null)
                            {
                                //read monitored servers
                                var keys = subKey.GetSubKeyNames();
                                // Set when the Services key lists any subkeys at all, whether or
                                // not any of them are SQL Server services.
                                addSrvs = keys.Length > 0;
                                // Only MSSQLSERVER and MSSQL$<name> service keys are opened; the
                                // name match is case-sensitive.
                                foreach (var key in keys.Where(sn => sn.Equals("MSSQLSERVER") || sn.StartsWith("MSSQL$")))
                                {
                                    // Closing the Services key here is fine because its subkey
                                    // names are already copied into keys; subKey is then reused
                                    // for each service key.
                                    SafeClose(ref subKey);
                                    subKey = remoteKey.OpenSubKey(listbase + "\\" + key);
                                    if (subKey != null)
                                    {
                                        //found a remote instance,add to monitored list
                                        instanceKey = subKey.GetValue("DisplayName").ToString();
                                        instanceKey = instanceKey.Trim();
                                        if (instanceKey.ToUpper().StartsWith("SQL SERVER ("))
                                        {
                                            instanceKey = instanceKey.Substring(12);
                                            if (instanceKey.EndsWith(")"))
                                                instanceKey = instanceKey.Substring(0, instanceKey.Length - 1);
                                        }
                                        else if (instanceKey.ToUpper().StartsWith("MSSQL$"))
                                        {
                                            instanceKey = instanceKey.Substring(6);
                                        }
                                        if (instanceKey.Equals("MSSQLSERVER"))
                                            instanceKey = string.Empty;
                                        if (!string.IsNullOrEmpty(instanceKey))
                                            instanceKey = "\\" + instanceKey;
                                        LOGX.VerboseFormat("Registry check found instance {0}\\{1}", computerName,
                                                           instanceKey ?? "N/A");
                                        iomanager.AddInstance(computerName + instanceKey);
                                        found++;
                                    }
                                }
                                // This returns from Perform after the finally cleanup. The checks
                                // below run only when the Services key was missing or empty, or
                                // when an exception was caught.
                                if (addSrvs)
                                    return;
                            }
                        }
                        catch (UnauthorizedAccessException)
                        {
                            LOGX.DebugFormat("Discovery job (Registry) for {0} caught UnauthorizedAccessException.", _address);
                        }
                        catch (SecurityException)
                        {
                            LOGX.DebugFormat("Discovery job (Registry) for {0} caught SecurityException.", _address);
                        }
                        catch (System.Exception e)
                        {
                            LOGX.Debug(addr + " REG : " + e.Source + " ->" + e.Message);
                        }
                    }
                    finally
                    {
                        // Both keys are closed and any impersonation is undone on every path,
                        // including the early return above.
                        SafeClose(ref subKey);
                        SafeClose(ref remoteKey);
                        try
                        {
                            if (impContext != null)
                                AuthenticationHelper.UndoImpersonation(ref impContext);
                        }
                        catch { }
                    }
                    // found can be positive here only when an exception stopped the loop after at
                    // least one instance was added.
                    if (found > 0)
                    {
                        LOGX.DebugFormat("Discovery job (Registry) skipping additional checks due to success for {0}", _address);
                        return;
                    }
                    // A negative ping ends the chain, so held TCP names are flushed.
                    if (_status.PingCompleted && !_status.Pinged)
                    {
                        LOGX.DebugFormat("Discovery job (Registry) skipping additional checks due to negative ping for {0}", _address);
                        if (found == 0)
                            _status.WriteMissingInstances();
                        return;
                    }
                    // The SCM item now owns the end of the chain, including the flush.
                    if (_status.config.ScanScm)
                    {
                        var workItem = new ScmCheckWorkItem(_address, _status);
                        _status.queue.Add(workItem);
                        return;
                    }

                    // No further probe is configured, so the chain ends here.
                    _status.WriteMissingInstances();
                }
            }
            /// <summary>
            /// Swallows errors from Close and nulls the reference, so closing the same variable
            /// again in the finally block does nothing.
            /// </summary>
            private static void SafeClose(ref RegistryKey key)
            {
                try
                {
                    if (key != null)
                        key.Close();
                }
                catch { }
                key = null;
            }
            private static readonly Logger LOGX = Logger.GetLogger("RegistryCheckWorkItem");

        }
        /// <summary>
        /// First host-level probe. It queries remote WMI for SQL Server services and, on some
        /// failures, passes the address to Registry or SCM.
        /// </summary>
        internal class WmiCheckWorkItem : CheckWorkItem
        {
            private static readonly Logger LOGX = Logger.GetLogger("WmiCheckWorkItem");
            public WmiCheckWorkItem(IPAddress address, WorkItemStatus status)
                : base(address, status)
            {
            }
            public override void Perform()
            {
                if (_status.Completed)
                {
                    LOGX.DebugFormat("Discovery job (WMI) skipped due because another probe was successful {0}", _address);
                    return;
                }
                if (_status.PingCompleted && !_status.Pinged)
                {
                    LOGX.DebugFormat("Discovery job (WMI) skipped due to negative ping for {0}", _address);
                    _status.WriteMissingInstances();
                    return;
                }
                using (LOGX.DebugCall("Perform " + _address.ToString()))
                {
                    int count = 0;
                    try
                    {
                        var options = new ConnectionOptions();
                        // A three-second connection timeout stops unreachable hosts from holding a
                        // queue slot long.
                        options.Timeout = TimeSpan.FromSeconds(3);
                        // Credentials are sent only when both a user name and a password are set;
                        // otherwise the caller's own identity is used.
                        if (!string.IsNullOrEmpty(UserId) && !string.IsNullOrEmpty(Password))
                        {
                            options.Username = UserId;
                            options.Password = Password;
                        }
                        var addr = _address.ToString();
                        var scope = new ManagementScope(@"\\" + addr + @"\root\cimv2", options);
                        // LIKE "MSSQL%" narrows the result set on the server; the lambda then
                        // keeps only MSSQLSERVER and MSSQL$<name>. Service state is not checked,
                        // unlike the SCM probe.
                        var query = new ObjectQuery(@"SELECT Name, SystemName FROM Win32_Service WHERE Name LIKE ""MSSQL%""");
                        var searcher = new ManagementObjectSearcher(scope, query);
                        var iomanager = DiscoverIoManager.Instance;
                        searcher.ForEachAndDispose(mo =>
                            {
                                var name = mo["Name"].ToString().Trim().ToUpper();
                                if (name == "MSSQLSERVER" || name.StartsWith("MSSQL$"))
                                {
                                    var machineName = mo["SystemName"].ToString();
                                    var instanceName = mo["Name"].ToString();
                                    LOGX.VerboseFormat("Found instance {0}\\{1}", machineName, instanceName);
                                    // With SystemName "HOST", "MSSQL$SALES" gives "HOST\SALES" and
                                    // "MSSQLSERVER" gives "HOST".
                                    if (instanceName.StartsWith("MSSQL$"))
                                        instanceName = @"\" + instanceName.Substring(6);
                                    else instanceName = string.Empty;
                                    iomanager.AddInstance(machineName + instanceName);
                                    count++;
                                }
                            });
                        // A query that completes returns here even when it found nothing. The
                        // fallback below is reached only after an exception that was not treated
                        // as an access error.
                        return;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Access errors end the chain here with a flush; no fallback to Registry
                        // or SCM is tried.
                        LOGX.DebugFormat("Discovery job (WMI) for {0} caught UnauthorizedAccessException.", _address);
                        _status.WriteMissingInstances();
                        return;
                    }
                    catch (ManagementException me)
                    {
                        var code = me.ErrorCode;
                        // Only AccessDenied and PrivilegeNotHeld end the chain; other WMI error
                        // codes fall through to the fallback below.
                        if (code == ManagementStatus.AccessDenied || code == ManagementStatus.PrivilegeNotHeld)
                        {
                            LOGX.DebugFormat("Discovery job (WMI) for {0} caught ManagementException ({1}).", _address, me.ErrorCode);
                            _status.WriteMissingInstances();
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        // COM errors are logged with their HRESULT, and the method falls through
                        // to the fallback.
                        if (e is COMException)
                        {
                            LOGX.Debug(_address + " WMI : " + e.Source + " COMException(" + ((COMException)e).ErrorCode + ") ->" + e.Message);
                        }
                        else
                        {
                            LOGX.Debug(_address + " WMI : " + e.Source + " ->" + e.Message);
                        }
                    }
                    // count can be positive here only when enumeration threw after at least one
                    // instance was added.
                    if (count > 0)
                    {
                        LOGX.DebugFormat("Discovery job (WMI) skipping additional checks due to success for {0}", _address);
                        return;
                    }
                    if (_status.PingCompleted && !_status.Pinged)
                    {
                        LOGX.DebugFormat("Discovery job (WMI) skipping additional checks due to negative ping for {0}", _address);
                        _status.WriteMissingInstances();
                        return;
                    }
                    // Fallback order is Registry, then SCM; the queued item takes over ending the
                    // chain.
                    if (_status.config.ScanRegistry)
                    {
                        LOGX.DebugFormat("Queueing discovery job (Registry) for {0}.", _address);
                        var workItem = new RegistryCheckWorkItem(_address, _status);
                        _status.queue.Add(workItem);
                        return;
                    }
                    if (_status.config.ScanScm)
                    {
                        LOGX.DebugFormat("Queueing discovery job (SCM) for {0}.", _address);
                        var workItem = new ScmCheckWorkItem(_address, _status);
                        _status.queue.Add(workItem);
                        return;
                    }
                    _status.WriteMissingInstances();
                }
            }
        }
        /// <summary>
        /// Last host-level probe. It lists remote services through the Service Control Manager and
        /// always ends the chain.
        /// </summary>
        internal class ScmCheckWorkItem : CheckWorkItem
        {
            private static readonly Logger LOGX = Logger.GetLogger("ScmCheckWorkItem");
            private WindowsImpersonationContext impContext;
            public ScmCheckWorkItem(IPAddress address, WorkItemStatus status)
                : base(address, status)
            {
            }
            public override void Perform()
            {
                if (_status.Completed)
                {
                    LOGX.DebugFormat("Discovery job (SCM) skipped due because another probe was successful {0}", _address);
                    return;
                }
                if (_status.PingCompleted && !_status.Pinged)
                {
                    LOGX.DebugFormat("Discovery job (SCM) skipped due to negative ping for {0}", _address);
                    _status.WriteMissingInstances();
                    return;
                }
                using (LOGX.DebugCall("Perform " + _address.ToString()))
                {
                    var machineName = string.Empty;
                    var instanceName = string.Empty;
                    var count = 0;
                    try
                    {
                        if (!String.IsNullOrEmpty(UserId) && !String.IsNullOrEmpty(Password))
                            impContext = AuthenticationHelper.ImpersonateRemoteUser(UserId, Password);
                        // Enumerates the remote machine's services; this runs under the
                        // impersonated user when credentials were given.
                        var services = ServiceController.GetServices(_address.ToString());
                        LOGX.DebugFormat("Scanning {0} services for SQL Servers", services.Length);
                        var iomanager = DiscoverIoManager.Instance;
                        foreach (var s in services)
                        {
                            var name = s.ServiceName.ToUpper();
                            if (name == "MSSQLSERVER" || name.StartsWith("MSSQL$"))
                            {
                                instanceName = string.Empty;
                                // name is either MSSQLSERVER or starts with MSSQL$, so index 5 is
                                // '$' only for a named instance. Because name is uppercased,
                                // "MSSQL$Sales" gives "\SALES".
                                if (name[5] == '$')
                                    instanceName = @"\" + name.Substring(6);
                                // The machine name is taken once, from the first matching service,
                                // and reused for the rest. It falls back to the DNS name, then to
                                // the address text.
                                if (string.IsNullOrEmpty(machineName))
                                {
                                    machineName = s.MachineName;
                                    if (string.IsNullOrEmpty(machineName))
                                    {
                                        machineName = GetHostName();
                                        if (string.IsNullOrEmpty(machineName))
                                            machineName = _address.ToString();
                                    }

                                }
                                // Only running services are reported; stopped instances are not
                                // counted.
                                if (s.Status == ServiceControllerStatus.Running)
                                {
                                    iomanager.AddInstance(machineName + instanceName);
                                    count++;
                                }
                            } // services for MSSQLSERVER
                        } // services loop
                    }
                    catch (UnauthorizedAccessException)
                    {
                        LOGX.DebugFormat("Discovery job (SCM) for {0} caught UnauthorizedAccessException.", _address);
                        // This return still runs the finally block, so the count == 0 flush below
                        // happens.
                        return;
                    }
                    catch (Exception e)
                    {
                        LOGX.Debug(_address, " SCM : " + e.Source + " ->" + e.Message);
                    }
                    finally
                    {
                        try
                        {
                            if (impContext != null)
                                AuthenticationHelper.UndoImpersonation(ref impContext);
                        }
                        catch { }
                        // SCM is always the end of the chain, so any run that finds no running
                        // instance flushes the held TCP names.
                        if (count == 0)
                            _status.WriteMissingInstances();
                    }
                }
            }

        }
        /// <summary>
        /// With this constructor rangeIds stays null, so SubJobPerform does not filter the stored
        /// ranges.
        /// </summary>
        public DiscoverInstancesNetworkScanJob(Scheduler scheduler)
            : base(scheduler, JobType.DiscoverInstancesNetworkScan, null)
        {
        }

        private void scanQueue_CompletedWorkItem(object sender, WorkItemEventArgs e)
        {
        }
        /// <summary>
        /// Restricts the scan to stored ranges whose Id is in rangeIds.
        /// </summary>
        public DiscoverInstancesNetworkScanJob(Scheduler scheduler, int[] rangeIds) : this(scheduler)
        {
            this.rangeIds = rangeIds;
        }

        #region Dispose

        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated calls harmless; only the SSRP client is released.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.disposed)
            {
                if (disposing)
                {
                    //this is where you dispose your resources 
                    if (v4Client != null)
                    {
                        v4Client.Dispose();
                    }
                }
                // Note disposing has been done.
                disposed = true;
            }
        }

        #endregion
        private int[] rangeIds;
        public override TimeSpan MaxDuration
        {
            // Allows twice the base job's maximum duration; for example, a 3600-second base gives
            // 7200 seconds.
            get { double seconds = base.MaxDuration.TotalSeconds; return TimeSpan.FromSeconds(seconds * 2); }
        }
        public override Repository.Data.JobSchedule GetDefaultJobSchedule()
        {

            // Default schedule: active, no interval, no days selected. The run time is 03:00 of an
            // unspecified-kind DateTime, which ToUniversalTime treats as local time before
            // converting it to UTC.
            return new Repository.Data.JobSchedule() { JobType = JobType, SQLInstanceID = SQLInstanceID, Active = true, RunEvery = 0, UseInterval = false, RunAtTime = new DateTime(1970, 1, 1, 3, 0, 0).ToUniversalTime(), Days = Common.Flags.DaysOfWeek.None };
        }
        public override void SubJobPerform()
        {
            // At most five probes run at once. The CompletedWorkItem handler is empty.
            scanQueue = new WorkQueue { ConcurrentLimit = 5 };
            this.scanQueue.CompletedWorkItem += scanQueue_CompletedWorkItem;
            _iomanager = DiscoverIoManager.Instance;
            _iomanager.Initialize();
            _statusMap=new ConcurrentDictionary<IPAddress, WorkItemStatus>();

            // The SSRP client is started before any address is probed, so replies to SendDiscover
            // reach OnInstanceDiscovered.
            v4Client = new SsrpClient(AddressFamily.InterNetwork);
            v4Client.OnInstanceDiscovered += OnInstanceDiscovered;
            v4Client.Start();

            try
            {
                var coll = RepositoryManager.p_GetDiscoverPorts();
                // Only enabled ports are kept; they are shared by every TcpCheckWorkItem in this
                // run.
                _portRanges = new List<DiscoverPort>(coll.Where(p => p.Enabled));
            }
            catch (Exception e)
            {
                logX.Warn("Error getting list of discovery ports: ", e.GetFullException());
            }

            try
            {
                var ipRanges = RepositoryManager.p_GetDiscoverIpRanges();
                // Given range ids filter the stored ranges; with no ids, every stored range is
                // used.
                if (!rangeIds.IsNullOrEmpty())
                    ipRanges = new List<DiscoverIpRange>(ipRanges.Where(p=>rangeIds.Contains(p.Id)));

                // With no ranges, one range per local IPv4 address is stored. Each is disabled, so
                // the loop below skips it in this run.
                if (ipRanges.Count == 0)
                {
                    // if no ranges were defined, store a disabled range for each local IPv4 subnet
                    var name = Dns.GetHostName();
                    var ent = ResolveHost(name);
                    if (ent != null)
                    {
                        foreach (var ipAddr in ent.AddressList)
                        {
                            if (ipAddr.AddressFamily == AddressFamily.InterNetwork)
                            {
                                var bytes=ipAddr.GetAddressBytes();
                                // Keeps the first three octets of the local address; a local
                                // a.b.c.x yields the range a.b.c.1 to a.b.c.253.
                                bytes[3] = 1;
                                var start=new IPAddress(bytes);
                                bytes[3] = 253;
                                var end = new IPAddress(bytes);
                                var range = new DiscoverIpRange(start,end);
                                range.Enabled = false;
                                // The repository assigns the Id, which is kept on the range so
                                // later updates can refer to it.
                                range.Id = RepositoryManager.p_InsertDiscoverIpRange( range);
                                ipRanges.Add(range);
                            }
                        }
                    }
                }
                foreach (var range in ipRanges)
                {
                    // Skip blocked
                    if (!range.Enabled)
                    {
                        logX.DebugFormat("Skipping disabled ip range {0} to {1}", range.StartAddress, range.EndAddress);
                        continue;
                    }
                    // TCP probing needs ports, so it is turned off for this range when none were
                    // loaded.
                    if (range.ScanTcp && (_portRanges == null || _portRanges.Count == 0))
                    {
                        logX.WarnFormat("No ports defined: setting ScanTcp to false for {0}:{1}", range.StartAddress, range.EndAddress);
                        range.ScanTcp = false;
                    }
                    // Pausing holds back queued items until every address in the range has been
                    // added; the count logged below is the number queued for this range.
                    scanQueue.Pause();
                    var config = new DiscoverConfig
                    {
                        ScanBrowser = range.ScanBrowser,
                        UserName = range.UserName,
                        Password = range.Password,
                        ScanRegistry = range.ScanRegistry,
                        ScanScm = range.ScanScm,
                        ScanTcp = range.ScanTcp,
                        ScanWmi = range.ScanWmi
                    };
                    foreach (var ip in range.GetAddresses())
                    {
                        var bytes = ip.GetAddressBytes();
                        // Addresses whose last octet is 0, 254 or 255 are skipped.
                        if (bytes[3] == 0 || bytes[3] > 253)
                            continue;
                        var status = new WorkItemStatus { config = config, queue = scanQueue };
                        // An address already added from an earlier range returns false and is not
                        // probed again.
                        if (_statusMap.TryAdd(ip, status))
                            StartScanIP(ip, status);
                    }
                    logX.InfoFormat("Starting {0} discovery scan work items for IP range {1} to {2}",
                        scanQueue.Count, range.StartAddress, range.EndAddress);
                    scanQueue.Resume();
                    // Blocks until the queued work has finished before the next range starts.
                    scanQueue.WaitAll();
                    try
                    {
                        // The last-scanned time is written only after WaitAll; a failure here is
                        // logged and the next range still runs.
                        RepositoryManager.p_UpdateDiscoverIpRangeLastScanned(range.Id, DateTime.UtcNow);
                    }
                    catch (Exception e)
                    {
                        logX.Error("Error updating ip range last scan date: ", e.GetFullException());
                    }
                    logX.InfoFormat("Discovery completed for IP range {0} to {1}", range.StartAddress, range.EndAddress);
                }
            }
            catch ( Exception e ) 
            {
                // Any exception escaping the range loop ends the run, and the remaining ranges are
                // not scanned.
                ExceptionLogger.Log(logX, "Update instance version failed", e);
            }
        }
        /// <summary>
        /// Runs for each SSRP reply. It marks the sender's address Completed so other probes stop,
        /// and still records the name when the address is not in the map.
        /// </summary>
        private void OnInstanceDiscovered(SsrpDiscoveredInstance instance)
        {
            WorkItemStatus status;
            if (instance.EndPoint != null && _statusMap.TryGetValue(instance.EndPoint.Address, out status))
            {
                if (!status.Completed)
                    status.Completed = true;
            }
            var instanceName = instance.GetNormalizedName();
            // A reply whose normalized name is null or empty is ignored.
            if (string.IsNullOrEmpty(instanceName))
                return;
            _iomanager.AddInstance(instanceName);
        }
        /// <summary>
        /// Starts every probe chosen for one address: the UDP browser probe is sent at once, and
        /// the TCP and host-level items are queued on the paused queue.
        /// </summary>
        private void StartScanIP(IPAddress ip, WorkItemStatus status)
        {
            using (logX.DebugCall("ScanIP"))
            {
                var config = status.config;

                // UDP Probe if selected
                if (config.ScanBrowser)
                {
                    try
                    {
                        // A send failure is only logged; TCP and host-level probes for the address
                        // still go ahead.
                        v4Client.SendDiscover(ip);
                    }
                    catch (Exception e)
                    {
                        logX.Debug(ip, "UDP Probe: Exception: " + e.Message);
                    }
                }
                // TCP Probe
                if (config.ScanTcp)
                {
                    var workItem = new TcpCheckWorkItem(ip, status,_portRanges);
                    scanQueue.Add(workItem);
                }

                // For WMI / SCM we do a NBT broadcast to see if we get any response
                if (config.ScanWmi || config.ScanScm || config.ScanRegistry)
                    NBTPing.BeginPing(ip, status);

                // Only the first configured host-level probe is queued here; WMI, Registry and SCM
                // then chain to the next one themselves.
                if (config.ScanWmi)
                {
                    var workItem = new WmiCheckWorkItem(ip, status);
                    scanQueue.Add(workItem);
                }
                else if (config.ScanRegistry)
                {
                    var workItem = new RegistryCheckWorkItem(ip, status);
                    scanQueue.Add(workItem);
                }
                else if (config.ScanScm)
                {
                    var workItem = new ScmCheckWorkItem(ip, status);
                    scanQueue.Add(workItem);
                }
            }
        }
        /// <summary>
        /// Returns null instead of throwing, so a failed local lookup just means no default ranges
        /// are created.
        /// </summary>
        internal static IPHostEntry ResolveHost(string hostName)
        {
            try
            {
                return Dns.GetHostEntry(hostName);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

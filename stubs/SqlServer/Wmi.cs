// Part of a stand-in for SQL Server, used because no SQL Server can run on this machine.
// Stands in for WMI's scripting objects on the server's host (WbemScripting.SWbemLocator and the SWbemServices,
// SWbemObjectSet, SWbemObject, SWbemPropertySet, SWbemProperty, SWbemQualifierSet and SWbemQualifier it hands out),
// as SQL Server's OLE Automation procedures reach them. It knows the root\cimv2 classes the monitoring product queries;
// their values are read from this machine (/proc, /sys, statvfs, its network interfaces) and from this server (its
// process, databases and sessions). Raw performance counters carry their CounterType qualifier and clock properties.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>A property of a WMI class: its CIM type and, for a raw performance counter, its counter type.</summary>
    sealed class WmiProperty
    {
        public string Name; public int CimType; public long CounterType; public bool IsArray;
    }

    /// <summary>A WMI class and the provider listing its instances, each a map of property values.</summary>
    sealed class WmiClass
    {
        public readonly string Name;
        public readonly List<WmiProperty> Properties;
        public readonly Func<Server, IEnumerable<Dictionary<string, object>>> Instances;

        /// <param name="properties">"Name:CimType[:CounterType]" items; "[]" after the CIM type marks an array.</param>
        public WmiClass(string name, string properties, Func<Server, IEnumerable<Dictionary<string, object>>> instances)
        {
            Name = name;
            Instances = instances;
            Properties = properties.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(':')).Select(p => new WmiProperty
            {
                Name = p[0], CimType = int.Parse(p[1].TrimEnd('[', ']')), IsArray = p[1].EndsWith("[]"), CounterType = p.Length > 2 ? long.Parse(p[2]) : 0
            }).ToList();
        }
    }

    sealed class SWbemLocator : OleObject
    {
        readonly Server server;
        public SWbemLocator(Server server) { this.server = server; }

        /// <summary>ConnectServer([server [, namespace [, user [, password ...]]]]): only this host and root\cimv2 are here.</summary>
        public override object Invoke(string name, object[] args)
        {
            if (!Wmi.Is(name, "ConnectServer")) throw UnknownName();
            string host = Wmi.Arg(args, 0) ?? "", ns = Wmi.Arg(args, 1) ?? @"root\cimv2";
            // Only this host is reachable here, and any other server name fails with "RPC server
            // unavailable". WMI's locator would connect to the remote machine instead.
            if (!(host == "" || host == "." || Wmi.Is(host, "localhost") || Wmi.Is(host, server.MachineName)))
                throw new OleException(0x800706BA, "SWbemLocator", "The RPC server is unavailable. ");
            // Any namespace other than root\cimv2 is rejected as invalid here, unlike WMI, which
            // also offers namespaces such as root\default.
            if (!Wmi.Is(ns.TrimStart('\\', '/'), @"root\cimv2")) throw new OleException(0x8004100E, "SWbemLocator", "Invalid namespace ");
            return new SWbemServices(server);
        }
    }

    sealed class SWbemServices : OleObject
    {
        readonly Server server;
        public SWbemServices(Server server) { this.server = server; }

        public override object Invoke(string name, object[] args)
        {
            // ExecQuery is the only method of this services object. WMI's SWbemServices also has
            // Get, InstancesOf, ExecMethod and others, and here these fail as unknown names.
            if (!Wmi.Is(name, "ExecQuery")) throw UnknownName();
            // Each object is stored under an empty name, so Item on an object set finds an object
            // only when given an empty string. WMI's Item instead takes an object path and returns
            // the matching instance.
            return new SWbemSet("SWbemObjectSet", Wmi.Query(server, Wmi.Arg(args, 0)).Select(o => ("", (OleObject)o)).ToList());
        }
    }

    /// <summary>SWbemObjectSet, SWbemPropertySet or SWbemQualifierSet: Count, Item(name) and (object sets) ItemIndex(i).</summary>
    sealed class SWbemSet : OleObject
    {
        readonly string kind;
        readonly List<(string Name, OleObject Item)> items;
        public SWbemSet(string kind, List<(string, OleObject)> items) { this.kind = kind; this.items = items; }

        public override object Invoke(string name, object[] args)
        {
            if (Wmi.Is(name, "Count")) return items.Count;
            var hit = Wmi.Is(name, "Item") ? items.FirstOrDefault(i => Wmi.Is(i.Name, Wmi.Arg(args, 0)))
                : Wmi.Is(name, "ItemIndex") && kind == "SWbemObjectSet" ? items.ElementAtOrDefault((int)Values.ToDecimal(args.FirstOrDefault() ?? -1)) : throw UnknownName();
            return hit.Item ?? throw new OleException(0x80041002, kind, "Not found ");
        }
    }

    sealed class SWbemObject : OleObject
    {
        readonly WmiClass cls;
        readonly List<WmiProperty> selected;
        readonly Dictionary<string, object> values;

        public SWbemObject(WmiClass cls, List<WmiProperty> selected, Dictionary<string, object> values) { this.cls = cls; this.selected = selected; this.values = values; }

        object Value(WmiProperty p) => values.TryGetValue(p.Name, out var v) ? v : null;

        public override object Invoke(string name, object[] args)
        {
            // Only Properties_, GetText_ and the selected properties are answered. Members of
            // WMI's SWbemObject such as Path_, Methods_ and SystemProperties_ fail here as unknown
            // names.
            if (Wmi.Is(name, "Properties_")) return new SWbemSet("SWbemPropertySet", selected.Select(p => (p.Name, (OleObject)new SWbemProperty(cls.Name, p, Value(p)))).ToList());
            if (Wmi.Is(name, "GetText_")) return Text(Wmi.Arg(args, 0));
            var prop = selected.FirstOrDefault(p => Wmi.Is(p.Name, name));
            return prop != null ? Value(prop) : throw UnknownName();
        }

        /// <summary>GetText_(1 or 2): the object as DMTF CIM (or WMI) DTD 2.0 XML.</summary>
        string Text(string format)
        {
            if (format != "1" && format != "2") throw new OleException(0x80041008, "SWbemObjectEx", "Invalid parameter ");
            var sb = new StringBuilder($"<INSTANCE CLASSNAME=\"{cls.Name}\">");
            foreach (var p in selected)
            {
                string type = Wmi.CimTypeName(p.CimType), element = p.IsArray ? "PROPERTY.ARRAY" : "PROPERTY";
                sb.Append($"<{element} NAME=\"{p.Name}\" CLASSORIGIN=\"{cls.Name}\" TYPE=\"{type}\">");
                var v = Value(p);
                if (v is Array a) sb.Append("<VALUE.ARRAY>").Append(string.Concat(a.Cast<object>().Select(x => "<VALUE>" + SecurityElement.Escape(Wmi.ToText(x)) + "</VALUE>"))).Append("</VALUE.ARRAY>");
                else if (v != null) sb.Append("<VALUE>").Append(SecurityElement.Escape(Wmi.ToText(v))).Append("</VALUE>");
                sb.Append($"</{element}>");
            }
            return sb.Append("</INSTANCE>").ToString();
        }
    }

    sealed class SWbemProperty : OleObject
    {
        readonly string origin;
        readonly WmiProperty p;
        readonly object value;
        public SWbemProperty(string origin, WmiProperty p, object value) { this.origin = origin; this.p = p; this.value = value; }

        public override object Invoke(string name, object[] args)
        {
            switch (name.ToLowerInvariant())
            {
                case "name": return p.Name;
                case "value": return value;
                case "cimtype": return p.CimType;
                case "isarray": return p.IsArray;
                // Every property reports IsLocal as true and its own class as Origin. In WMI,
                // inherited properties such as Win32_OperatingSystem's Caption report IsLocal as
                // false and name the parent class, CIM_ManagedSystemElement, as their origin.
                case "islocal": return true;
                case "origin": return origin;
                case "qualifiers_":
                    var qualifiers = new List<(string, OleObject)>();
                    // CounterType is the only qualifier given, and only on performance counters.
                    // WMI properties also carry other qualifiers, such as CIMTYPE.
                    if (p.CounterType != 0) qualifiers.Add(("CounterType", new SWbemQualifier("CounterType", p.CounterType)));
                    return new SWbemSet("SWbemQualifierSet", qualifiers);
                default: throw UnknownName();
            }
        }
    }

    sealed class SWbemQualifier : OleObject
    {
        readonly string name;
        readonly object value;
        public SWbemQualifier(string name, object value) { this.name = name; this.value = value; }

        public override object Invoke(string member, object[] args) =>
            Wmi.Is(member, "Name") ? name : Wmi.Is(member, "Value") ? value : Wmi.Is(member, "IsLocal") ? (object)true : throw UnknownName();
    }

    /// <summary>WQL over the classes, and the providers that read this machine.</summary>
    static class Wmi
    {
        const long Counter = 272696320, BulkCount = 272696576, RawCount = 65536, LargeRawCount = 65792, Timer100Ns = 542180608,
            PrecisionTimer100Ns = 542573824, QueueLength100Ns = 5571840;
        const string Clocks = " Frequency_PerfTime:21 Timestamp_PerfTime:21 Frequency_Sys100NS:21 Timestamp_Sys100NS:21";

        /// <summary>
        /// Only these classes exist here, and each has only the properties listed. So SELECT *
        /// returns far fewer properties than WMI gives for the same class, and any other class name
        /// fails as an invalid class.
        /// </summary>
        static readonly WmiClass[] Classes =
        {
            new WmiClass("Win32_OperatingSystem", "Caption:8 Version:8 SystemDirectory:8 ServicePackMajorVersion:18 ServicePackMinorVersion:18 CSName:8", OperatingSystem),
            new WmiClass("Win32_ComputerSystem", "Name:8 DNSHostName:8 Domain:8 Manufacturer:8 Model:8 NumberOfProcessors:19 NumberOfLogicalProcessors:19 TotalPhysicalMemory:21 CurrentTimeZone:2", ComputerSystem),
            new WmiClass("Win32_Processor", "DeviceID:8 Name:8 MaxClockSpeed:19", Processors),
            new WmiClass("Win32_NetworkAdapter", "Name:8 Caption:8 Description:8 Index:19 PNPDeviceID:8 PhysicalAdapter:11", s => Interfaces().Select(i => new Dictionary<string, object>
            {
                ["Name"] = i.Name, ["Caption"] = $"[{i.Index:00000000}] {i.Name}", ["Description"] = i.Name, ["Index"] = i.Index, ["PNPDeviceID"] = i.Pnp, ["PhysicalAdapter"] = i.Pnp.StartsWith("PCI")
            })),
            new WmiClass("Win32_NetworkAdapterConfiguration", "Description:8 Index:19 IPAddress:8[] IPEnabled:11", s => Interfaces().Select(i => new Dictionary<string, object>
            {
                ["Description"] = i.Name, ["Index"] = i.Index, ["IPAddress"] = i.Addresses.Length > 0 ? i.Addresses : null, ["IPEnabled"] = i.Addresses.Length > 0
            })),
            new WmiClass("Win32_Volume", "Name:8 DeviceID:8 DriveLetter:8 DriveType:19 FileSystem:8 Capacity:21 FreeSpace:21", s => Mounts().Select(m =>
            {
                var drive = new DriveInfo(m.Path);
                return new Dictionary<string, object>
                {
                    ["Name"] = m.Path + "\\", ["DeviceID"] = m.Device, ["DriveType"] = 3L, ["FileSystem"] = m.FileSystem, ["Capacity"] = drive.TotalSize, ["FreeSpace"] = drive.TotalFreeSpace
                };
            })),
            new WmiClass("Win32_MountPoint", "Volume:102 Directory:102", s => Mounts().Select(m => new Dictionary<string, object>
            {
                ["Volume"] = $"Win32_Volume.DeviceID=\"{Escape(m.Device)}\"", ["Directory"] = $"Win32_Directory.Name=\"{Escape(m.Path)}\""
            })),
            new WmiClass("Win32_Service", "Name:8 DisplayName:8 State:8 StartMode:8 SystemName:8 ProcessId:19", s => new[]
            {
                new Dictionary<string, object> { ["Name"] = "MSSQLSERVER", ["DisplayName"] = "SQL Server (MSSQLSERVER)", ["State"] = "Running", ["StartMode"] = "Auto", ["SystemName"] = s.MachineName, ["ProcessId"] = (long)Process.GetCurrentProcess().Id },
                new Dictionary<string, object> { ["Name"] = "SQLSERVERAGENT", ["DisplayName"] = "SQL Server Agent (MSSQLSERVER)", ["State"] = "Stopped", ["StartMode"] = "Manual", ["SystemName"] = s.MachineName, ["ProcessId"] = 0L }
            }),
            new WmiClass("Win32_PerfRawData_PerfDisk_LogicalDisk", $"Name:8 DiskReadsPerSec:19:{Counter} DiskWritesPerSec:19:{Counter} AvgDiskQueueLength:21:{QueueLength100Ns} " +
                $"PercentDiskTime:21:{PrecisionTimer100Ns} PercentIdleTime:21:{PrecisionTimer100Ns}" + Clocks, LogicalDisks),
            new WmiClass("Win32_PerfRawData_Tcpip_NetworkInterface", $"Name:8 Description:8 BytesSentPerSec:21:{BulkCount} BytesReceivedPerSec:21:{BulkCount} " +
                $"PacketsSentPerSec:19:{Counter} PacketsReceivedPerSec:19:{Counter}" + Clocks, s => Interfaces().Select(i => Perf(new Dictionary<string, object>
            {
                ["Name"] = Regex.Replace(i.Name.Replace('(', '[').Replace(')', ']'), "[/#]", "_"), ["Description"] = i.Name,
                ["BytesSentPerSec"] = Statistic(i.Name, "tx_bytes"), ["BytesReceivedPerSec"] = Statistic(i.Name, "rx_bytes"),
                ["PacketsSentPerSec"] = Statistic(i.Name, "tx_packets"), ["PacketsReceivedPerSec"] = Statistic(i.Name, "rx_packets")
            }))),
            new WmiClass("Win32_PerfRawData_PerfProc_Process", $"Name:8 IDProcess:19:{RawCount} PercentProcessorTime:21:{Timer100Ns} WorkingSet:21:{LargeRawCount}" + Clocks, Processes),
            new WmiClass("Win32_PerfRawData_MSSQLSERVER_SQLServerGeneralStatistics", $"Name:8 LoginsPerSec:21:{BulkCount} LogoutsPerSec:21:{BulkCount} " +
                $"Transactions:21:{LargeRawCount} UserConnections:21:{LargeRawCount}" + Clocks, s =>
            {
                List<Session> sessions;
                lock (s.Sessions) sessions = s.Sessions.ToList();
                return new[] { Perf(new Dictionary<string, object>
                {
                    ["LoginsPerSec"] = s.Logins, ["LogoutsPerSec"] = s.Logouts, ["Transactions"] = (long)sessions.Count(x => x.TranCount > 0), ["UserConnections"] = (long)sessions.Count
                }) };
            }),
            new WmiClass("Win32_PerfRawData_MSSQLSERVER_SQLServerDatabases", $"Name:8 TransactionsPerSec:21:{BulkCount}" + Clocks, s =>
            {
                var dbs = s.AllDatabases();
                return dbs.Select(d => (d.Name, d.Transactions)).Concat(new[] { ("_Total", dbs.Sum(d => d.Transactions)) })
                    .Select(d => Perf(new Dictionary<string, object> { ["Name"] = d.Item1, ["TransactionsPerSec"] = d.Item2 })).ToList();
            }),
        };

        /// <summary>ExecQuery's WQL: SELECT properties FROM class [WHERE property (= | &lt;&gt; | LIKE) 'text'].</summary>
        public static List<SWbemObject> Query(Server server, string wql)
        {
            var invalid = new OleException(0x80041017, "SWbemServicesEx", "Invalid query ");
            // Only SELECT with at most one WHERE comparison against a quoted string is parsed.
            // WQL's AND, OR, unquoted numbers, the operators < and >, and ASSOCIATORS OF or
            // REFERENCES OF queries, all of which WMI accepts, fail here as invalid queries.
            var m = Regex.Match(wql ?? "", @"^\s*SELECT\s+(?<props>\*|\w+(?:\s*,\s*\w+)*)\s+FROM\s+(?<class>\w+)" +
                @"(?:\s+WHERE\s+(?<key>\w+)\s*(?<op>=|<>|!=|LIKE)\s*(?<q>['""])(?<text>(?:\\.|(?!\k<q>).)*)\k<q>)?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) throw invalid;
            var cls = Classes.FirstOrDefault(c => Is(c.Name, m.Groups["class"].Value)) ?? throw new OleException(0x80041010, "SWbemServicesEx", "Invalid class ");
            var names = m.Groups["props"].Value == "*" ? cls.Properties.Select(p => p.Name).ToList() : m.Groups["props"].Value.Split(',').Select(n => n.Trim()).ToList();
            if (names.Any(n => !cls.Properties.Any(p => Is(p.Name, n)))) throw invalid;
            var selected = cls.Properties.Where(p => names.Any(n => Is(p.Name, n))).ToList();
            Func<Dictionary<string, object>, bool> filter = v => true;
            if (m.Groups["key"].Success)
            {
                string key = cls.Properties.FirstOrDefault(p => Is(p.Name, m.Groups["key"].Value))?.Name ?? throw invalid, op = m.Groups["op"].Value.ToUpperInvariant();
                string text = Regex.Replace(m.Groups["text"].Value, @"\\(.)", "$1");
                var like = new Regex("^" + Regex.Replace(Regex.Escape(text), @"%|_|\\\[", x => x.Value == "%" ? ".*" : x.Value == "_" ? "." : "[") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                filter = v => v.TryGetValue(key, out var x) && x != null && (op == "LIKE" ? like.IsMatch(ToText(x)) : Is(ToText(x), text) == (op == "="));
            }
            return cls.Instances(server).Where(filter).Select(v => new SWbemObject(cls, selected, v)).ToList();
        }

        public static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        public static string Arg(object[] args, int i) => i < args.Length && args[i] != null ? ToText(args[i]) : null;
        public static string ToText(object v) => v is bool b ? (b ? "true" : "false") : Values.ToText(v, 0);
        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        static string Read(string path) { try { return File.ReadAllText(path).Trim(); } catch (Exception) { return null; } }
        static long Number(string text) => long.TryParse(text, out long v) ? v : 0;

        public static string CimTypeName(int cimType)
        {
            switch (cimType)
            {
                case 2: return "sint16";
                case 11: return "boolean";
                case 18: return "uint16";
                case 19: return "uint32";
                case 21: return "uint64";
                case 102: return "reference";
                default: return "string";
            }
        }

        /// <summary>Adds the clocks every raw performance object carries: the performance counter and the 100 ns system time.</summary>
        static Dictionary<string, object> Perf(Dictionary<string, object> v)
        {
            v["Frequency_PerfTime"] = Stopwatch.Frequency;
            v["Timestamp_PerfTime"] = Stopwatch.GetTimestamp();
            v["Frequency_Sys100NS"] = 10000000L;
            v["Timestamp_Sys100NS"] = DateTime.UtcNow.ToFileTimeUtc();
            return v;
        }

        // ---------------- this machine ----------------
        /// <summary>The values of a /proc/cpuinfo field, one per logical processor.</summary>
        static IEnumerable<string> CpuInfo(string field) => (Read("/proc/cpuinfo") ?? "").Split('\n').Select(l => l.Split(new[] { ':' }, 2))
            .Where(l => l.Length == 2 && l[0].Trim() == field).Select(l => l[1].Trim());

        /// <summary>Physical processor packages.</summary>
        public static int Sockets => Math.Max(1, CpuInfo("physical id").Distinct().Count());

        public static long PhysicalMemory => 1024 * Number(Regex.Match(Read("/proc/meminfo") ?? "", @"MemTotal:\s*(\d+)").Groups[1].Value);

        static IEnumerable<Dictionary<string, object>> OperatingSystem(Server s)
        {
            string name = Regex.Match(Read("/etc/os-release") ?? "", "^PRETTY_NAME=\"?([^\"\n]*)", RegexOptions.Multiline).Groups[1].Value;
            string version = Regex.Match(Read("/proc/sys/kernel/osrelease") ?? "", @"^\d+(\.\d+){0,2}").Value;
            yield return new Dictionary<string, object>
            {
                ["Caption"] = name.Length > 0 ? name : "Linux", ["Version"] = version.Length > 0 ? version : Environment.OSVersion.Version.ToString(3),
                ["SystemDirectory"] = "/usr/bin", ["ServicePackMajorVersion"] = 0L, ["ServicePackMinorVersion"] = 0L, ["CSName"] = s.MachineName
            };
        }

        static IEnumerable<Dictionary<string, object>> ComputerSystem(Server s)
        {
            string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            yield return new Dictionary<string, object>
            {
                ["Name"] = s.MachineName, ["DNSHostName"] = System.Net.Dns.GetHostName(), ["Domain"] = string.IsNullOrEmpty(domain) || domain == "(none)" ? "WORKGROUP" : domain,
                ["Manufacturer"] = Read("/sys/class/dmi/id/sys_vendor"), ["Model"] = Read("/sys/class/dmi/id/product_name"),
                ["NumberOfProcessors"] = (long)Sockets, ["NumberOfLogicalProcessors"] = (long)Environment.ProcessorCount, ["TotalPhysicalMemory"] = PhysicalMemory,
                ["CurrentTimeZone"] = (long)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes
            };
        }

        static IEnumerable<Dictionary<string, object>> Processors(Server s)
        {
            long mhz = Number(Read("/sys/devices/system/cpu/cpu0/cpufreq/cpuinfo_max_freq")) / 1000;
            if (mhz == 0) mhz = (long)CpuInfo("cpu MHz").Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).DefaultIfEmpty(0).Max();
            string model = CpuInfo("model name").FirstOrDefault();
            return Enumerable.Range(0, Sockets).Select(i => new Dictionary<string, object> { ["DeviceID"] = "CPU" + i, ["Name"] = model, ["MaxClockSpeed"] = mhz });
        }

        /// <summary>The network interfaces in /sys/class/net: physical ones sit on a PCI device, the others are software.</summary>
        static IEnumerable<(string Name, long Index, string Pnp, string[] Addresses)> Interfaces()
        {
            var addresses = NetworkInterface.GetAllNetworkInterfaces().ToDictionary(n => n.Name, n => n.GetIPProperties().UnicastAddresses
                .OrderBy(a => a.Address.AddressFamily).Select(a => a.Address.ToString().Split('%')[0]).ToArray());
            foreach (var dir in Directory.Exists("/sys/class/net") ? Directory.GetFileSystemEntries("/sys/class/net") : new string[0])
            {
                string name = Path.GetFileName(dir);
                long index = Number(Read(dir + "/ifindex"));
                string Id(string file) => (Read(dir + "/device/" + file) ?? "").Replace("0x", "").ToUpperInvariant();
                string pnp = Directory.Exists(dir + "/device") ? $"PCI\\VEN_{Id("vendor")}&DEV_{Id("device")}\\{index}" : $"ROOT\\NET\\{index:0000}";
                yield return (name, index, pnp, addresses.TryGetValue(name, out var a) ? a : new string[0]);
            }
        }

        static long Statistic(string name, string counter) => Number(Read($"/sys/class/net/{name}/statistics/{counter}"));

        /// <summary>Whole file systems mounted from block devices, from /proc/self/mountinfo (one per device).</summary>
        static IEnumerable<(string Path, string Device, string FileSystem, string DeviceNumber)> Mounts()
        {
            var seen = new HashSet<string>();
            foreach (var line in (Read("/proc/self/mountinfo") ?? "").Split('\n'))
            {
                var f = line.Split(' ');
                int dash = Array.IndexOf(f, "-");
                if (dash < 5 || dash + 2 >= f.Length || f[3] != "/" || !f[dash + 2].StartsWith("/dev/") || !seen.Add(f[2])) continue;
                yield return (Regex.Replace(f[4], @"\\([0-7]{3})", o => ((char)Convert.ToInt32(o.Groups[1].Value, 8)).ToString()), f[dash + 2], f[dash + 1], f[2]);
            }
        }

        /// <summary>I/O of each mounted file system's device from /proc/diskstats: completed reads and writes, and milliseconds busy and queued.</summary>
        static IEnumerable<Dictionary<string, object>> LogicalDisks(Server s)
        {
            var stats = (Read("/proc/diskstats") ?? "").Split('\n').Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(f => f.Length >= 14).GroupBy(f => f[0] + ":" + f[1]).ToDictionary(g => g.Key, g => g.First());
            foreach (var m in Mounts())
            {
                stats.TryGetValue(m.DeviceNumber, out var f);
                long Field(int i) => f == null ? 0 : Number(f[i]);
                var v = Perf(new Dictionary<string, object>
                {
                    ["Name"] = m.Path, ["DiskReadsPerSec"] = Field(3), ["DiskWritesPerSec"] = Field(7), ["AvgDiskQueueLength"] = Field(13) * 10000, ["PercentDiskTime"] = Field(12) * 10000
                });
                v["PercentIdleTime"] = (long)v["Timestamp_Sys100NS"] - Field(12) * 10000;
                yield return v;
            }
        }

        /// <summary>Processes from /proc/[pid]/stat: CPU time in 100 ns units and resident memory; this process is the database engine.</summary>
        static IEnumerable<Dictionary<string, object>> Processes(Server s)
        {
            int self = Process.GetCurrentProcess().Id;
            var names = new Dictionary<string, int>();
            foreach (int pid in Directory.GetDirectories("/proc").Select(d => int.TryParse(Path.GetFileName(d), out int id) ? id : 0).Where(id => id > 0).OrderBy(id => id))
            {
                string stat = Read($"/proc/{pid}/stat");
                if (stat == null) continue;
                int open = stat.IndexOf('('), close = stat.LastIndexOf(')');
                string name = pid == self ? "sqlservr" : stat.Substring(open + 1, close - open - 1);
                var f = stat.Substring(close + 2).Split(' ');
                names.TryGetValue(name, out int n);
                names[name] = n + 1;
                yield return Perf(new Dictionary<string, object>
                {
                    ["Name"] = n == 0 ? name : name + "#" + n, ["IDProcess"] = (long)pid,
                    ["PercentProcessorTime"] = (Number(f[11]) + Number(f[12])) * 100000, ["WorkingSet"] = Number(f[21]) * Environment.SystemPageSize
                });
            }
        }
    }
}

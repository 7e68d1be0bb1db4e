using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core;
using Melretro.SQLelements.Core.Alerts;
using Melretro.SQLelements.Core.Enums;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services.Jobs.Availability;
using Melretro.SQLelements.Core.Services.Jobs.Discovery;
using Melretro.SQLelements.Core.Services.ServiceProcess;
using Melretro.SQLelements.Service.Web.Errors;
using Melretro.SQLelements.Service.Web.Extensions;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    /// <summary>
    /// Defaults come from CoreSettings when the object is constructed or deserialized. Values sent by a client
    /// replace them on deserialization.
    /// </summary>
    [DataContract]
    public class AvailabilityCheckOptions
    {
        /// <summary>
        /// Parameterless construction seeds all four settings from the current CoreSettings values.
        /// An instance built in code therefore starts with the configured values rather than zeros.
        /// </summary>
        public AvailabilityCheckOptions()
        {
            AvailabilityCheckInterval = CoreSettings.AvailabilityCheckInterval;
            AvailabilityCheckConnectTimeout = CoreSettings.AvailabilityCheckConnectTimeout;
            AvailabilityDownAlertWaitTime = CoreSettings.AvailabilityDownAlertWaitTime;
            AvailabilitySlowAlertWaitTime = CoreSettings.AvailabilitySlowAlertWaitTime;
        }

        /// <summary>
        /// DataContractSerializer does not run the constructor when it creates an instance, so this
        /// callback repeats the same four assignments before any member is read. A payload that
        /// omits, say, AvailabilityDownAlertWaitTime keeps the CoreSettings value instead of 0.
        /// Keep this list in step with the constructor when a member is added.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            AvailabilityCheckInterval = CoreSettings.AvailabilityCheckInterval;
            AvailabilityCheckConnectTimeout = CoreSettings.AvailabilityCheckConnectTimeout;
            AvailabilityDownAlertWaitTime = CoreSettings.AvailabilityDownAlertWaitTime;
            AvailabilitySlowAlertWaitTime = CoreSettings.AvailabilitySlowAlertWaitTime;
        }

        /// <summary>
        /// The Order values fix where each member appears in serialized output: interval first,
        /// then connect timeout, then the down and slow alert wait times. Units are whatever
        /// CoreSettings uses; nothing here converts them.
        /// </summary>
        [DataMember(Order = 1)]
        public int AvailabilityCheckInterval
        {
            get;
            set;
        }

        [DataMember(Order = 2)]
        public int AvailabilityCheckConnectTimeout
        {
            get;
            set;
        }

        [DataMember(Order = 3)]
        public int AvailabilityDownAlertWaitTime
        {
            get;
            set;
        }

        [DataMember(Order = 4)]
        public int AvailabilitySlowAlertWaitTime
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Carries discovery settings with no IpRanges member. Unlike DiscoveryConfiguration, its probe
    /// switches are plain booleans and are not derived from a range.
    /// </summary>
    [DataContract]
    public class SetDiscoveryConfiguration : IExtensibleDataObject
    {
        /// <summary>
        /// Deserialization does not run this constructor, so these defaults apply only to instances
        /// created in code. They are an empty port list, two schedules with TimeOfDayJobSchedule's
        /// parameterless defaults, and the UDP, TCP and WMI probes on; RegistryProbeEnabled and
        /// ScmProbeEnabled stay false.
        /// </summary>
        public SetDiscoveryConfiguration()
        {
            Ports = new List<int>();
            BrowserJobSchedule = new TimeOfDayJobSchedule();
            NetworkJobSchedule = new TimeOfDayJobSchedule();
            UdpProbeEnabled = TcpProbeEnabled = WmiProbeEnabled = true;
        }

        [DataMember]
        public TimeOfDayJobSchedule BrowserJobSchedule
        {
            get;
            set;
        }

        [DataMember]
        public TimeOfDayJobSchedule NetworkJobSchedule
        {
            get;
            set;
        }

        [DataMember]
        public List<int> Ports
        {
            get;
            set;
        }

        [DataMember]
        public bool UdpProbeEnabled
        {
            get;
            set;
        }

        [DataMember]
        public bool TcpProbeEnabled
        {
            get;
            set;
        }

        [DataMember]
        public bool WmiProbeEnabled
        {
            get;
            set;
        }

        [DataMember]
        public bool RegistryProbeEnabled
        {
            get;
            set;
        }

        [DataMember]
        public bool ScmProbeEnabled
        {
            get;
            set;
        }

        /// <summary>
        /// Through IExtensibleDataObject the serializer keeps members it does not recognise here
        /// and writes them back out. A payload carrying extra members therefore survives a
        /// read-then-write round trip.
        /// </summary>
        public ExtensionDataObject ExtensionData
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Discovery setup made of two time-of-day schedules, the ports to probe, the IP ranges and
    /// five probe switches.
    /// </summary>
    [DataContract]
    public class DiscoveryConfiguration : IExtensibleDataObject
    {
        /// <summary>
        /// Defaults for a configuration built in code: no IP ranges, ports 1433 and 2433, and both
        /// schedules every day at hour 2. The probe switches stay false here.
        /// </summary>
        public DiscoveryConfiguration()
        {
            IpRanges = new List<DiscoveryIpRange>();
            Ports = new List<int>(new[] { 1433, 2433 });
            BrowserJobSchedule = new TimeOfDayJobSchedule()
                                     {
                                         Days = (int)Weekdays.Everyday,
                                         RunAt = new DateTime(1970, 1, 1, 2, 0, 0)
                                     };
            NetworkJobSchedule = new TimeOfDayJobSchedule()
                                     {
                                         Days = (int)Weekdays.Everyday,
                                         RunAt = new DateTime(1970, 1, 1, 2, 0, 0)
                                     };
        }

        /// <summary>
        /// Builds the configuration from stored schedules, ranges and ports. A null schedule is
        /// replaced with a new JobSchedule because the TimeOfDayJobSchedule constructor reads the
        /// schedule's members. Null ranges or ports become empty lists. The probe switches are then
        /// filled from one of two sources, chosen by whether any range exists.
        /// </summary>
        public DiscoveryConfiguration(JobSchedule browserSchedule, JobSchedule networkSchedule, IEnumerable<Core.Services.Jobs.Discovery.DiscoverIpRange> ranges, IEnumerable<int> ports)
        {
            BrowserJobSchedule = new TimeOfDayJobSchedule(browserSchedule ?? new JobSchedule());
            NetworkJobSchedule = new TimeOfDayJobSchedule(networkSchedule ?? new JobSchedule());
            if (ranges == null)
            {
                IpRanges = new List<DiscoveryIpRange>();
            }
            else
            {
                // Each stored range is converted one by one and their order is kept. Order matters
                // because the first entry decides the probe switches below.
                IpRanges = new List<DiscoveryIpRange>(ranges.Select(i => new DiscoveryIpRange(i)));
            }

            if (ports == null)
            {
                Ports = new List<int>();
            }
            else
            {
                Ports = new List<int>(ports);
            }

            // With no ranges, the probe switches come from a five-character Y/N mask, one position
            // per switch in the order UDP, TCP, WMI, registry, SCM. The built-in mask enables the
            // first three and disables the last two.
            if (IpRanges.Count == 0)
            {
                StringBuilder options = new StringBuilder("YYYNN");
                // An optional DEFAULT_DISCOVERY_OPTIONS product setting overrides the mask
                // position by position. Only as many characters as both strings share are copied,
                // so a shorter value overrides a prefix and a longer one is cut to five. Example:
                // a stored value "NY" gives "NYYNN", turning UDP off and leaving the rest at their
                // built-in values. A null or empty value leaves the mask untouched.
                ProductConfig options_ = RepositoryManager.p_GetProductConfig_byName("DEFAULT_DISCOVERY_OPTIONS");
                if (options_ != null && !string.IsNullOrEmpty(options_.Value))
                {
                    int len = Math.Min(options_.Value.Length, options.Length);
                    for (int x = 0; x < len; x++)
                    {
                        options[x] = options_.Value[x];
                    }
                }
                // Only an uppercase 'Y' counts as enabled. The check compares chars exactly, so
                // 'y', 'N' or any other character yields false.
                UdpProbeEnabled = 'Y'.Equals(options[0]);
                TcpProbeEnabled = 'Y'.Equals(options[1]);
                WmiProbeEnabled = 'Y'.Equals(options[2]);
                RegistryProbeEnabled = 'Y'.Equals(options[3]);
                ScmProbeEnabled = 'Y'.Equals(options[4]);
            }
            else
            {
                // With at least one range, the switches mirror the scan flags of the first range
                // only. Flags on later ranges are not reflected in these five members.
                DiscoveryIpRange firstrange = IpRanges[0];
                UdpProbeEnabled = firstrange.ScanBrowser;
                TcpProbeEnabled = firstrange.ScanTcp;
                WmiProbeEnabled = firstrange.ScanWmi;
                RegistryProbeEnabled = firstrange.ScanRegistry;
                ScmProbeEnabled = firstrange.ScanScm;
            }
        }

        [DataMember]
        public TimeOfDayJobSchedule BrowserJobSchedule
        {
            get;
            set;
        }

        [DataMember]
        public TimeOfDayJobSchedule NetworkJobSchedule
        {
            get;
            set;
        }

        [DataMember]
        public List<int> Ports
        {
            get;
            set;
        }

        [DataMember]
        public List<DiscoveryIpRange> IpRanges
        {
            get;
            set;
        }

        [DataMember]
        public bool UdpProbeEnabled
        {
            get;
            set;
        }

        [DataMember]
        public bool TcpProbeEnabled
        {
            get;
            set;
        }

        [DataMember]
        public bool WmiProbeEnabled
        {
            get;
            set;
        }

        [DataMember]
        public bool RegistryProbeEnabled
        {
            get;
            set;
        }

        [DataMember]
        public bool ScmProbeEnabled
        {
            get;
            set;
        }

        public ExtensionDataObject ExtensionData
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Expresses a schedule as a time of day plus an integer day set taken from the Weekdays enum.
    /// The three Is... properties classify Days by comparing it with the None and Everyday values.
    /// </summary>
    [DataContract]
    public class TimeOfDayJobSchedule : IExtensibleDataObject
    {
        public bool IsNever
        {
            get { return Days == (int)Weekdays.None; }
        }

        public bool IsDaily
        {
            get { return Days == (int)Weekdays.Everyday; }
        }

        /// <summary>
        /// Weekly means strictly between None and Everyday as integers, so it excludes exactly None
        /// or exactly Everyday. IsNever, IsDaily and IsWeekly never hold together, and a Days value
        /// below None or above Everyday matches none of them.
        /// </summary>
        public bool IsWeekly
        {
            get { return Days > (int)Weekdays.None && Days < (int)Weekdays.Everyday; }
        }

        /// <summary>
        /// Defaults to every day at hour 1. The date part is a fixed constant day.
        /// </summary>
        public TimeOfDayJobSchedule()
        {
            Days = (int)Weekdays.Everyday;
            RunAt = new DateTime(1970, 1, 1, 1, 0, 0);
        }

        /// <summary>
        /// The schedule must not be null, since its members are read directly. A time-of-day
        /// schedule copies RunAtTime and casts its Days enum to an integer. An interval-based
        /// schedule is not carried over: it becomes the same every-day hour-1 default the
        /// parameterless constructor sets, so the interval is not represented in this object.
        /// </summary>
        public TimeOfDayJobSchedule(JobSchedule schedule)
        {
            if (!schedule.UseInterval)
            {
                RunAt = schedule.RunAtTime;
                Days = (int)schedule.Days;
            }
            else
            {
                RunAt = new DateTime(1970, 1, 1, 1, 0, 0);
                Days = (int)Weekdays.Everyday;
            }
        }

        [DataMember]
        public DateTime RunAt
        {
            get;
            set;
        }

        /// <summary>
        /// Holds the integer value of Weekdays and serializes as a number. See the Is... properties
        /// for how values are classified.
        /// </summary>
        [DataMember]
        public int Days
        {
            get;
            set;
        }

        public ExtensionDataObject ExtensionData
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Flat row describing one instance in a list. It is filled by one of two constructors, and the
    /// one used decides which members carry data.
    /// </summary>
    [DataContract]
    public class WebInstanceViewInstance
    {
        public WebInstanceViewInstance()
        {
        }

        [DataMember(Order = 1)]
        public int Id
        {
            get; set;
        }

        [DataMember(Order = 2)]
        public string SQLServerName
        {
            get; set;
        }

        [DataMember(Order = 3)]
        public long? ResponseTime
        {
            get; set;
        }

        [DataMember(Order = 4)]
        public string SqlVersion
        {
            get; set;
        }

        [DataMember(Order = 5)]
        public string DisplaySqlVersion
        {
            get; set;
        }

        [DataMember(Order = 6)]
        public string SqlEdition
        {
            get; set;
        }

        [DataMember(Order = 7)]
        public long? DatabaseCount
        {
            get; set;
        }

        [DataMember(Order = 8)]
        public double? DatabaseSizeMB
        {
            get; set;
        }

        [DataMember(Order = 9)]
        public string Owner
        {
            get; set;
        }

        [DataMember(Order = 10)]
        public string Location
        {
            get; set;
        }

        [DataMember(Order = 11)]
        public DateTime? FirstDiscovered
        {
            get; set;
        }

        [DataMember(Order = 12)]
        public DateTime? LastDiscovered
        {
            get; set;
        }

        [DataMember(Order = 13)]
        public int? InstanceState
        {
            get; set;
        }

        [DataMember(Order = 14)]
        public DateTime? RegisteredDate
        {
            get; set;
        }

        [DataMember(Order = 15)]
        public bool IsEnabled
        {
            get; set;
        }

        [DataMember(Order = 16)]
        public bool IsMonitored
        {
            get; set;
        }

        [DataMember(Order = 17)]
        public bool IsClustered
        {
            get; set;
        }

        [DataMember(Order = 18)]
        public int? HostID
        {
            get; set;
        }

        [DataMember(Order = 19)]
        public string HostName
        {
            get; set;
        }

        [DataMember(Order = 20)]
        public string HostDomain
        {
            get; set;
        }

        [DataMember(Order = 21)]
        public string HostCpuName
        {
            get; set;
        }

        [DataMember(Order = 22)]
        public int? HostPhysicalCores
        {
            get; set;
        }

        [DataMember(Order = 23)]
        public int? HostLogicalCores
        {
            get; set;
        }

        [DataMember(Order = 24)]
        public bool? HostIsVirtual
        {
            get; set;
        }

        /// <summary>
        /// Builds a row for an instance that is not monitored. Only identity, version, response
        /// time and the discovery and registration dates are copied. Database totals, owner,
        /// location, state and host members stay null, and IsMonitored and IsEnabled are false. A
        /// null instance yields an all-default row.
        /// </summary>
        public WebInstanceViewInstance(SQLInstance instance)
        {
            if (instance == null)
            {
                return;
            }
            Id = instance.UnifiedInstanceID;
            SQLServerName = instance.SQLServerName;
            ResponseTime = instance.ResponseTime;
            SqlVersion = instance.SqlVersion;
            DisplaySqlVersion = instance.DisplaySqlVersion;
            SqlEdition = instance.SqlEdition;
            FirstDiscovered = instance.FirstDiscovered;
            LastDiscovered = instance.LastDiscovered;
            RegisteredDate = instance.RegisteredDate;
            IsMonitored = false;
            IsEnabled = false;
        }

        /// <summary>
        /// Builds a row for a monitored instance. The view's ID is passed through InstanceManager
        /// to get the unified ID, so Id holds the same kind of identifier as in the other
        /// constructor. A null view yields an all-default row.
        /// </summary>
        internal WebInstanceViewInstance(InstanceViewInstance ivi)
        {
            if (ivi == null)
            {
                return;
            }
            Id = InstanceManager.GetUnifiedInstanceID(ivi.ID);
            SQLServerName = ivi.Name;
            ResponseTime = ivi.ResponseTime;
            SqlVersion = ivi.SqlVersion;
            // The display version is computed here from the raw version string, whereas the other
            // constructor copies a ready-made value.
            DisplaySqlVersion = SqlServerVersion.ToDisplayVersion(ivi.SqlVersion);
            SqlEdition = ivi.SqlEdition;
            DatabaseCount = ivi.TotalDatabaseCount;
            DatabaseSizeMB = ivi.TotalDatabaseSizeMB;
            Owner = ivi.Owner;
            Location = ivi.Location;
            FirstDiscovered = ivi.FirstDiscovered;
            LastDiscovered = ivi.LastDiscovered;
            // State is derived from availability together with response time, then sent as the
            // enum's integer value.
            InstanceState = (int)InstanceStateConverter.ToInstanceState(ivi.Availability, ivi.ResponseTime);
            // RegisteredDate carries the view's AvailabilityDate.
            RegisteredDate = ivi.AvailabilityDate;
            IsEnabled = ivi.Enabled;
            IsMonitored = true;
            IsClustered = ivi.Clustered;
            HostID = ivi.HostID;
            HostName = ivi.HostName;
            HostDomain = ivi.HostDomain;
            HostCpuName = ivi.HostCpuName;
            HostPhysicalCores = ivi.HostPhysicalCores;
            HostLogicalCores = ivi.HostLogicalCores;
            HostIsVirtual = ivi.HostIsVirtual;
        }
    }

    /// <summary>
    /// CollectionDataContract makes this serialize as a plain list of rows. The second constructor
    /// copies the given sequence into the new list.
    /// </summary>
    [CollectionDataContract]
    public class WebInstanceViewInstanceCollection : List<WebInstanceViewInstance>
    {
        public WebInstanceViewInstanceCollection()
        {
        }

        public WebInstanceViewInstanceCollection(IEnumerable<WebInstanceViewInstance> ie)
            : base(ie)
        {
        }
    }

    [DataContract]
    public class SQLInstanceCounts
    {
        public SQLInstanceCounts()
        {
        }

        [DataMember]
        public int Registered
        {
            get; set;
        }

        [DataMember]
        public int Discovered
        {
            get; set;
        }

        [DataMember]
        public int Removed
        {
            get; set;
        }

        [DataMember]
        public int Up
        {
            get; set;
        }

        [DataMember]
        public int Down
        {
            get; set;
        }

        [DataMember]
        public int Disabled
        {
            get; set;
        }

        /// <summary>
        /// Copies each total from the core counts. A null source leaves every count at zero.
        /// </summary>
        internal SQLInstanceCounts(InstanceCounts ic)
        {
            if (ic == null)
            {
                return;
            }
            Registered = ic.Registered;
            Discovered = ic.Discovered;
            Removed = ic.Removed;
            Up = ic.Up;
            Down = ic.Down;
            Disabled = ic.Disabled;
        }
    }

    /// <summary>
    /// One service state: the enum's integer value, its description text, and optional Url and
    /// Error members.
    /// </summary>
    [DataContract]
    public class ServiceStatus
    {
        [DataMember]
        public int State
        {
            get; set;
        }

        [DataMember]
        public string Message
        {
            get; set;
        }

        [DataMember]
        public string Url
        {
            get; set;
        }

        [DataMember]
        public JsonExceptionWrapper Error
        {
            get; set;
        }

        /// <summary>
        /// Message comes from the GetDescription extension on the enum value, so its text follows
        /// the enum rather than anything passed in. No constructor sets Url.
        /// </summary>
        public ServiceStatus(ServiceState state)
        {
            State = (int)state;
            Message = state.GetDescription();
        }

        /// <summary>
        /// Chains to the state-only constructor first, then wraps the exception for output in
        /// Error.
        /// </summary>
        public ServiceStatus(ServiceState state, Exception ex)
            : this(state)
        {
            Error = new JsonExceptionWrapper(ex);
        }

        /// <summary>
        /// Leaves every member at its default, so State is 0 and Message and Error are null until
        /// assigned.
        /// </summary>
        public ServiceStatus()
        {
        }
    }

    /// <summary>
    /// Response for a status query: a nullable CanRun flag, a version string and a list of
    /// per-service statuses. Nothing is set here, so ServiceStatuses starts null.
    /// </summary>
    [DataContract]
    public class GetServiceStatusResponse
    {
        [DataMember]
        public bool? CanRun
        {
            get; set;
        }

        [DataMember]
        public string Version
        {
            get; set;
        }

        [DataMember]
        public List<ServiceStatus> ServiceStatuses
        {
            get; set;
        }

        public GetServiceStatusResponse()
        {
        }
    }


    /// <summary>
    /// CollectionDataContract makes this serialize as a plain list of action items.
    /// </summary>
    [CollectionDataContract]
    public class SQLActionItemCollection : List<SQLActionItem>
    {
        public SQLActionItemCollection()
        {
        }
    }

    /// <summary>
    /// One action item, either a summary count for a metric and severity or the detail of a single
    /// alert. Every member has EmitDefaultValue=false, so members left at their default (null
    /// references, null nullables, zero ints, zero-valued enums) are dropped from the output.
    /// </summary>
    [DataContract]
    public class SQLActionItem
    {
        public SQLActionItem()
        {
        }

        /// <summary>
        /// Summary form. Value holds the count and ValueTranslated its text; for example, a count
        /// of 3 gives Value 3.0 and ValueTranslated "3". ID and the instance, database and resource
        /// members stay at their defaults and are therefore omitted when serialized.
        /// </summary>
        internal SQLActionItem(AlertMetrics metric, Severity severity, int count)
        {
            Severity = severity;
            Metric = metric;
            Type = SQLActionItemType.Summary;
            Value = count;
            ValueTranslated = count.ToString();
        }

        /// <summary>
        /// Detail form. A null item returns an empty object. currentAlertDef is used without a
        /// check, so it has to be non-null whenever item is.
        /// </summary>
        internal SQLActionItem(Alert item, AlertDefinition currentAlertDef)
        {
            if (item == null)
            {
                return;
            }
            Type = SQLActionItemType.Detail;
            ID = item.AlertId;
            Metric = item.Metric;
            Severity = item.Severity;
            // Only positive instance IDs are mapped to unified IDs; zero and negative IDs pass
            // through unchanged, and null stays null. Example: 7 becomes InstanceManager's unified
            // ID for 7, while 0 stays 0. Because 0 is a non-null value of a nullable, it is still
            // emitted despite EmitDefaultValue=false.
            UnifiedInstanceID = item.Key.InstanceId.HasValue ?
                                (item.Key.InstanceId.Value > 0 ?
                                 (int?)InstanceManager.GetUnifiedInstanceID(item.Key.InstanceId.Value)
                                 : item.Key.InstanceId)
                                : item.Key.InstanceId;
            DatabaseId = item.Key.DatabaseId;
            ResourceId = item.Key.ResourceId;
            ResourceType = item.Key.ResourceType;
            InstanceName = item.InstanceName;
            DatabaseName = item.DatabaseName;
            ResourceName = item.ResourceName;
            Value = item.Value;
            // The definition turns the raw numeric value into its display form. When it returns
            // null, ValueTranslated stays null and is left out of the output.
            object translatedValue = currentAlertDef.TranslateValue(Value);
            if (translatedValue != null)
            {
                ValueTranslated = translatedValue.ToString();
            }
        }

        [DataMember(EmitDefaultValue = false, Order = 1)]
        public int ID
        {
            get; set;
        }

        [DataMember(EmitDefaultValue = false, Order = 1)]
        public SQLActionItemType Type
        {
            get; set;
        }

        [DataMember(EmitDefaultValue = false, Order = 2)]
        public AlertMetrics Metric
        {
            get; set;
        }

        [DataMember(EmitDefaultValue = false, Order = 3)]
        public Severity Severity
        {
            get; set;
        }

        /// <summary>
        /// Serialized under the name InstanceID rather than the property name, so the wire name and
        /// the code name differ.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 4, Name = "InstanceID")]
        public int? UnifiedInstanceID
        {
            get; set;
        }

        [DataMember(EmitDefaultValue = false, Order = 5)]
        public string InstanceName
        {
            get; set;
        }

        [DataMember(EmitDefaultValue = false, Order = 6)]
        public int? DatabaseId
        {
            get; set;
        }

        [DataMember(EmitDefaultValue = false, Order = 7)]
        public string DatabaseName
        {
            get; set;
        }

        [DataMember(EmitDefaultValue = false, Order = 8)]
        public int? ResourceId
        {
            get; set;
        }

        [DataMember(EmitDefaultValue = false, Order = 9)]
        public string ResourceType
        {
            get; set;
        }

        [DataMember(EmitDefaultValue = false, Order = 10)]
        public string ResourceName
        {
            get; set;
        }

        [DataMember(EmitDefaultValue = false, Order = 11)]
        public double? Value
        {
            get; set;
        }

        [DataMember(EmitDefaultValue = false, Order = 12)]
        public string ValueTranslated
        {
            get; set;
        }

        /// <summary>
        /// Returns four texts in a fixed order: translated value, instance name, database name,
        /// resource name, each null replaced by an empty string. A summary item with count 3 gives
        /// "3" followed by three empty strings. Anything relying on index 0 being the value or
        /// index 3 the resource name breaks if this order changes.
        /// </summary>
        public object[] GetSubstitutionValues()
        {
            return new object[]
                       {
                           ValueTranslated ?? string.Empty, InstanceName ?? string.Empty,
                           DatabaseName ?? string.Empty, ResourceName ?? string.Empty
                       };
        }
    }
}

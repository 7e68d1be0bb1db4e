/*
 * Collects every instance of one WMI class and hands the result to AddSnapshot as a list of
 * WMIObjectProperties, one per instance. RunInternal picks one of two paths. The SQL batch from
 * BatchFinder.GetEnumWMI returns text rows that CommandComplete parses. The direct
 * System.Management query is used only when State is set and State.UseDirectWmi is true. In both
 * paths, for classes whose name starts with Win32_PerfRawData, non-string properties become
 * WMIPerfCounter values and the rest are stored as text. The direct path retries once with packet
 * privacy after access denied, and falls back to one query per property when the combined WQL is
 * rejected.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Management;
using System.Threading;

namespace Melretro.SQLelements.Core.Services.Collectors
{
    using System.Text;

    using Melretro.SQLelements.Common;
    using Melretro.SQLelements.Common.Extensions;
    using Melretro.SQLelements.Common.Helpers;
    using Melretro.SQLelements.Common.SqlServer;
    using Melretro.SQLelements.Core.Batches;
    using Melretro.SQLelements.Core.Services.Collectors.WMI;

    /// <summary>
    /// Base enumeration collector
    /// </summary>
    internal abstract class BaseWMIEnumCollector : BaseSqlCollector
    {
        /// <summary>
        /// Name of the wmi namespace to collect from
        /// </summary>
        private readonly string _wmiNamespace;

        /// <summary>
        /// Name of the wmi class name to collect
        /// </summary>
        private readonly string _wmiClassName;

        /// <summary>
        /// List of wmi properties to collect
        /// </summary>
        private readonly string[] _wmiProperties;

        /// <summary>
        /// flag to indicate that an error occurred when trying to retreive data with default settings so now use the 'UsePktPrivacy' option
        /// </summary>
        private bool _usePktPrivacy = false;

        /// <summary>
        /// does the target use win32_PerfRawData classes?
        /// </summary>
        private readonly bool _rawData;

        /// <summary>Command timeout used for SQL operations.</summary>
        protected override int CommandTimeout { get { return SqlServerHelper.DefaultCommandTimeout; } }

        /// <summary>Initializes a new instance of the <see cref="BaseWMIEnumCollector"/> class. wIth full namespaces and property lists and state</summary>
        /// <param name="ver"> The version.</param>
        /// <param name="wmiNamespace"> The wmi namespace.</param>
        /// <param name="wmiClassName"> The wmi class path.</param>
        /// <param name="wmiProperties"> The property list.</param>
        /// <param name="state">The state.</param>
        public BaseWMIEnumCollector(SqlServerVersion ver, string wmiNamespace, string wmiClassName, string[] wmiProperties, CollectorState state)
            : base(BatchFinder.GetEnumWMI(ver, wmiNamespace, wmiClassName, wmiProperties), state)
        {
            _wmiNamespace = wmiNamespace;
            _wmiClassName = wmiClassName;
            _wmiProperties = wmiProperties;
            // StartsWith here is case-sensitive, so only a class name spelled with exactly this
            // prefix turns on counter handling in both the direct and the batch parsing paths.
            _rawData = _wmiClassName.StartsWith("Win32_PerfRawData");
        }

        /// <summary>Initializes a new instance of the <see cref="BaseWMIEnumCollector"/> class. wIth default CIMV2 namespace and state</summary>
        /// <param name="ver"> The version.</param>
        /// <param name="wmiClassName"> The wmi class path.</param>
        /// <param name="wmiProperties"> The fields list.</param>
        /// <param name="state">The state.</param>
        public BaseWMIEnumCollector(SqlServerVersion ver, string wmiClassName, string[] wmiProperties, CollectorState state)
            : this(ver, WmiHelper.WMI_Namespace_CIMV2, wmiClassName, wmiProperties, state)
        {
        }

        /// <summary>Runs the internal.</summary>
        protected override void RunInternal()
        {
            // Disable use of direct WMI query support unless explicitly requested
            // to avoid unintended changes in collection behavior
            bool directQuery = false;
            // Without State there is no WMI scope to query, so the batch path is the only option.
            if (State == null)
            {
                directQuery = true;
            }
            else if (!State.UseDirectWmi)
            {
                // directQuery set to true here routes collection to the SQL batch rather than to
                // System.Management.
                directQuery = true;
            }

            if (directQuery)
            {
                // Use the batch operation to get WMI data from SQL Server
                base.RunInternal();
                // Returning here keeps the direct WMI query from also running and adding a second
                // snapshot.
                return;
            }

            // Direct query support - use .NET WMI support
            try
            {
                // The inner try handles only the access-denied retry; everything else, including a
                // failure of the retry itself, reaches the outer catch.
                try
                {
                    RunWmiQuery();
                }
                catch (ManagementException ex)
                {
                    // on access denied the wmi query is re-run using a wmi object search with PktPrivacy authentication
                    if (ex.ErrorCode != ManagementStatus.AccessDenied)
                    {
                        // Any other WMI error is not retried and goes straight to the outer
                        // handler.
                        throw;
                    }

                    // Log reason for retry
                    ExceptionLogger.Log(ClassName + " Exception: ", ex);
                    LogDebug("Retry request do to access denied with the 'UsePktPrivacy' option");
                    // retry the collection with UsePktPrivacy set
                    _usePktPrivacy = true;
                    // _usePktPrivacy is never reset, so every later run of this collector instance
                    // also asks GetWmiScope for a packet-privacy scope.
                    RunWmiQuery();
                }
            }
            catch (Exception ex)
            {
                // With RetryOnError false the error is logged, recorded with AddException and
                // swallowed; if RunWmiQuery failed before AddSnapshot, no snapshot is added for
                // this run.
                if (!RetryOnError)
                {
                    // Include failed wmi class
                    LogDebug("Wmi Class: " + _wmiClassName);
                    ExceptionLogger.Log(ClassName + " Exception: ", ex);
                    AddException(ex);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>The run WMI query.</summary>
        private void RunWmiQuery()
        {
            // The scope depends on _usePktPrivacy, so a retry after access denied gets a different
            // scope than the first attempt.
            var scope = State.GetWmiScope(_wmiNamespace, _usePktPrivacy);
            if (scope == null)
            {
                // With no scope available, collection falls back to the SQL batch path, whose rows
                // arrive through CommandComplete.
                base.RunInternal();
                return;
            }

            // All configured properties are requested in a single statement, for example "select
            // Name, State from Win32_Service".
            var query = new ObjectQuery(GetWQL(GetPropertyList()));
            var wmiObjs = new List<WMIObjectProperties>();

            var options = new EnumerationOptions();
            // GetTimeout is read as seconds and bounds the enumeration of results.
            options.Timeout = TimeSpan.FromSeconds(GetTimeout());

            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query, options))
                {
                    WMIObjectProperties wmiObj = null;

                    searcher.ForEachAndDispose(mo =>
                    {
                        // The object is added to the list before its properties are read, so an
                        // instance whose properties fail still appears, with empty values.
                        wmiObjs.Add(wmiObj = new WMIObjectProperties());

                        foreach (var p in _wmiProperties)
                        {
                            try
                            {
                                // Properties of a non-raw class, and string properties of a raw
                                // class, are kept as text. Other properties of a raw class become
                                // counters built from the whole ManagementObject, which also
                                // supplies the timing values.
                                if (!_rawData || mo.Properties[p].Type == CimType.String)
                                {
                                    // A null value is stored as an empty string and an array is
                                    // joined with commas, so {"a","b"} becomes "a,b".
                                    wmiObj.AddProp(
                                        p,
                                        mo[p] == null
                                            ? string.Empty
                                            : mo.Properties[p].IsArray
                                                  ? string.Join(",", (string[])mo[p])
                                                  : mo[p].ToString());
                                }
                                else
                                {
                                    // check for raw performance counters
                                    wmiObj.AddCounter(
                                        p,
                                        new WMIPerfCounter(mo, p));
                                }
                            }
                            catch (Exception exInner)
                            {
                                ExceptionLogger.Log(ClassName + string.Format(" - Failed to get property " + p), exInner);
                                // The property still gets an entry, empty, so later steps find
                                // every configured key, and the loop goes on to the next property.
                                wmiObj.AddProp(p, string.Empty);
                            }
                        }
                    });
                }
            }
            catch (ManagementException ex)
            {
                // A pending thread abort is passed on instead of being treated as a query problem.
                if (Thread.CurrentThread.ThreadState == ThreadState.AbortRequested)
                {
                    throw;
                }

                // Only an invalid-query error leads to the per-property retry; other WMI errors
                // propagate to RunInternal.
                if (ex.ErrorCode != ManagementStatus.InvalidQuery)
                {
                    throw;
                }

                // invalid wql query,
                // try querying for each property
                wmiObjs.Clear();
                // Objects from the failed query are discarded first, so the retry's results do not
                // mix with partial ones.
                ExceptionLogger.Log(ClassName + string.Format(" - Failed query wmi: {0}", query.QueryString), ex);

                // try querying for each property
                RetryQueryForEachProperty(wmiObjs);
            }

            // Reached after a full or retried query; an empty list is still passed when no
            // instances were returned.
            AddSnapshot(wmiObjs);
        }

        /// <summary>
        /// Issues one query per property and puts every value into a single WMIObjectProperties.
        /// When several instances come back, the same property name is added once per instance; how
        /// repeats are kept depends on AddProp.
        /// </summary>
        private void RetryQueryForEachProperty(List<WMIObjectProperties> wmiObjs)
        {
            LogDebug("RetryQueryForEachProperty() start");

            // Uses the same packet-privacy setting as the failed query, so a retry made after
            // access denied keeps that authentication.
            var scope = State.GetWmiScope(_wmiNamespace, _usePktPrivacy);

            var options = new EnumerationOptions();
            options.Timeout = TimeSpan.FromSeconds(GetTimeout());

            WMIObjectProperties wmiObj = null;

            // The single object is added up front, so the list holds one entry even when every
            // property query fails.
            wmiObjs.Add(wmiObj = new WMIObjectProperties());

            foreach (var p in _wmiProperties)
            {
                try
                {
                    // Each query selects only one property, for example "select Name from
                    // Win32_Service", so a bad property name fails alone.
                    var query = new ObjectQuery(GetWQL(p));

                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query, options))
                    {
                        searcher.ForEachAndDispose(mo =>
                        {
                            try
                            {
                                if (!_rawData || mo.Properties[p].Type == CimType.String)
                                {
                                    wmiObj.AddProp(
                                        p,
                                        mo[p] == null
                                            ? string.Empty
                                            : mo.Properties[p].IsArray
                                                  ? string.Join(",", (string[])mo[p])
                                                  : mo[p].ToString());
                                }
                                else
                                {
                                    // check for raw performance counters
                                    wmiObj.AddCounter(
                                        p,
                                        new WMIPerfCounter(mo, p));
                                }
                            }
                            catch (Exception exInner)
                            {
                                ExceptionLogger.Log(ClassName + string.Format(" - Failed to get property " + p), exInner);
                                // A value that cannot be read becomes an empty entry, and the
                                // remaining instances and properties are still processed.
                                wmiObj.AddProp(p, string.Empty);
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    // A pending thread abort stops the whole retry; any other failure affects only
                    // this property.
                    if (Thread.CurrentThread.ThreadState == ThreadState.AbortRequested)
                    {
                        throw;
                    }

                    ExceptionLogger.Log(ClassName + string.Format(" - Failed to get property " + p), ex);
                    // A property whose whole query failed is still recorded, with an empty value.
                    wmiObj.AddProp(p, string.Empty);
                }
            }

            LogDebug("RetryQueryForEachProperty() complete");
        }

        /// <summary>Gets the wql.</summary>
        /// <param name="props"> The props.</param>
        /// <returns>WQL string.</returns>
        private string GetWQL(string props)
        {
            // Joins the given property text and _wmiClassName into a WQL statement with no where
            // clause, so all instances are returned.
            var sb = new StringBuilder(256);
            sb.Append("select ");
            sb.Append(props);
            sb.Append(" from ");
            sb.Append(_wmiClassName);

            return sb.ToString();
        }

        /// <summary>Gets the property list.</summary>
        /// <returns>csv list of properties.</returns>
        private string GetPropertyList()
        {
            // A null property list yields an empty string rather than throwing.
            if (_wmiProperties == null)
            {
                return string.Empty;
            }

            var sb = new StringBuilder(256);
            foreach (var s in _wmiProperties)
            {
                // Null or empty names are skipped and the rest are joined by ", ", so {"A", "",
                // "B"} gives "A, B".
                if (!string.IsNullOrEmpty(s))
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(", ");
                    }

                    sb.Append(s);
                }
            }

            return sb.ToString();
        }

        /// <summary>Results from the datareader command</summary>
        /// <param name="rd">Executed datareader</param>
        /// <param name="ellapsed">Execution time</param>
        /// <exception cref="SqlException">SqlException object containing Number property</exception>
        protected override void CommandComplete(SqlDataReader rd, long ellapsed)
        {
            // Each batch row is one string of the form "key:type: value", optionally prefixed with
            // "CounterType:n:"; a row with key ObjectInfoAsOf starts a new instance. For example,
            // "CounterType:7:Hits:21: 40" gives counter type "7", key "Hits", type "21" and value
            // "40".
            var wmiObjs = new List<WMIObjectProperties>();
            var counters = new List<CounterData>();
            try
            {
                WMIObjectProperties wmiObj = null;

                while (rd.Read())
                {
                    string s = rd.GetString(0);

                    string key, type;
                    string ct;
                    int cIndex, index;

                    if (s.StartsWith("CounterType:"))
                    {
                        // found counter type ... needed for calculating counters
                        cIndex = s.IndexOf(':');
                        if (cIndex <= 0)
                        {
                            continue;
                        }

                        // The second colon ends the counter type; a row without one is skipped.
                        index = s.IndexOf(':', cIndex + 1);
                        if (index <= 0)
                        {
                            continue;
                        }

                        ct = s.Substring(cIndex + 1, index - (cIndex + 1));

                        // After the prefix is removed, the remainder is parsed like any other
                        // key/type/value row.
                        s = s.Substring(index + 1);
                    }
                    else
                    {
                        // not interested in counter type
                        ct = string.Empty;
                    }

                    // Rows without two colons separating key and type are ignored.
                    if (s.Contains(':'))
                    {
                        // key
                        cIndex = s.IndexOf(':');
                        if (cIndex > 0)
                        {
                            index = s.IndexOf(':', cIndex + 1);
                            if (index > 0)
                            {
                                key = s.Substring(0, cIndex);
                                type = s.Substring(cIndex + 1, index - (cIndex + 1));

                                // value may be nothing or have ": "
                                // after pair of ':' is ' '
                                var val = s.Substring(index + 2);

                                // The marker is matched case-insensitively. Rows before the first
                                // marker have no object to go to and are dropped.
                                if (string.Compare(key, "ObjectInfoAsOf", true) == 0)
                                {
                                    // start of new record .. update previous counters
                                    if (wmiObj != null)
                                    {
                                        // indicate end of record
                                        UpdateCounters(wmiObj, counters);
                                    }

                                    // Counters are cleared after the previous record is finished,
                                    // so they never carry over into the next instance.
                                    counters.Clear();

                                    // .. start of new record
                                    wmiObjs.Add(wmiObj = new WMIObjectProperties());
                                }

                                // was causing exception because still in old record
                                if (wmiObj != null)
                                {
                                    // Counters are held back rather than added at once because
                                    // converting them needs the record's Timestamp and Frequency
                                    // values, which may arrive on later rows.
                                    if (!_rawData || string.IsNullOrEmpty(type) || type == ((int)CimType.String).ToString())
                                    {
                                        wmiObj.AddProp(key, val);
                                    }
                                    else
                                    {
                                        counters.Add(new CounterData() { Name = key, CIMType = type, CounterType = ct, Value = val });
                                    }
                                }
                            }
                        }
                    }
                }

                // finish last record
                if (wmiObj != null)
                {
                    // indicate end of record
                    UpdateCounters(wmiObj, counters);
                }
            }
            catch (Exception ex)
            {
                // A parse failure stops reading, but the objects built so far are still passed to
                // AddSnapshot below. Counters of the last record may then be left unconverted.
                HandleError("EnumWMISnapshotsBase.CommandComplete", ex);
            }

            // This runs on success and after an error alike.
            AddSnapshot(wmiObjs);
        }

        /// <summary>
        /// Reads the record's two timestamps and two frequencies, with 0 for any that are missing
        /// or unparsable, then builds a WMIPerfCounter for each held counter, including those four.
        /// </summary>
        private void UpdateCounters(WMIObjectProperties wmiObj, List<CounterData> data)
        {
            ulong timestamp = GetUInt64Value(data, "Timestamp_PerfTime");
            ulong frequency = GetUInt64Value(data, "Frequency_PerfTime");
            ulong timestamp100Nano = GetUInt64Value(data, "Timestamp_Sys100NS");
            ulong frequency100Nano = GetUInt64Value(data, "Frequency_Sys100NS");

            foreach (var c in data)
            {
                try
                {
                    var ciMtype = CimType.None;
                    // When the type text does not parse, ciMtype is left at its default value,
                    // CimType.None.
                    Enum.TryParse(c.CIMType, out ciMtype);

                    wmiObj.AddCounter(
                        c.Name,
                        new WMIPerfCounter(
                            string.IsNullOrEmpty(c.Value) ? 0 : Convert.ToUInt64(c.Value),
                            ciMtype,
                            string.IsNullOrEmpty(c.CounterType) ? 0 : Convert.ToUInt64(c.CounterType),
                            timestamp,
                            frequency,
                            timestamp100Nano,
                            frequency100Nano));
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Finds the first counter whose name matches p case-insensitively and converts its value.
        /// A missing entry, an empty value, or text that cannot convert to an unsigned 64-bit
        /// number (such as "-5" or "abc") yields 0.
        /// </summary>
        private UInt64 GetUInt64Value(List<CounterData> data, string p)
        {
            if (data.IsNullOrEmpty())
            {
                return 0;
            }

            try
            {
                CounterData d = data.Find(n => 0 == string.Compare(n.Name, p, true));
                if (d != null)
                {
                    return string.IsNullOrEmpty(d.Value) ? 0 : Convert.ToUInt64(d.Value);
                }
            }
            catch (Exception)
            {
            }

            return 0;
        }

        /// <summary>The add snapshot.</summary>
        /// <param name="wmiObjects">The wmi objects.</param>
        protected virtual void AddSnapshot(List<WMIObjectProperties> wmiObjects)
        {
        }

        /// <summary>
        /// Holds one batch row's raw strings until its record ends and UpdateCounters converts
        /// them.
        /// </summary>
        private class CounterData
        {
            public string Name { get; set; }

            public string CIMType { get; set; }

            public string Value { get; set; }

            public string CounterType { get; set; }
        }
    }
}

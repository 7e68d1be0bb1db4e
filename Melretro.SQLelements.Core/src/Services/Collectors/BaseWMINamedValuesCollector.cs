using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Management;
using System.Threading;
using Microsoft.Win32;

namespace Melretro.SQLelements.Core.Services.Collectors
{
    using System.Text;

    using Melretro.SQLelements.Common;
    using Melretro.SQLelements.Common.Extensions;
    using Melretro.SQLelements.Common.Helpers;
    using Melretro.SQLelements.Common.SqlServer;
    using Melretro.SQLelements.Core.Batches;

    /// <summary>
    /// Retrieves named values of WMI objects
    /// </summary>
    /// <remarks>
    /// As an example:
    /// 
    ///            Win32_Service
    ///            |           |
    /// ServiceName_Node_1     ServiceName_Node_2
    /// |  |  |    |           |  |  |    |
    /// A:a   B:b  C:c         A:x  B:y  C:z
    /// 
    /// Where A, B, C are WMI properties of a named Win32_Service object, and a, b, c are their values - these all get collected
    /// in one query, for all services.
    /// </remarks>
    internal abstract class BaseWMINamedValuesCollector: BaseNamedValuesCollector
    {
        private readonly string _wmiClassName;
        private readonly string[] _wmiProperties;
        private readonly bool _appendMachineName;

        /// <summary>Initializes a new instance of the <see cref="BaseWMINamedValuesCollector"/> class. </summary>
        /// <param name="ver">The version.</param>
        /// <param name="wmiClassName">The path to the wmi.</param>
        /// <param name="wmiProperties">The fields.</param>
        /// <param name="state">The state</param>
        public BaseWMINamedValuesCollector(SqlServerVersion ver, string wmiClassName, string[] wmiProperties, CollectorState state)
            : this(ver, wmiClassName, wmiProperties, false, state)
        {
        }

        /// <summary>Initializes a new instance of the <see cref="BaseWMINamedValuesCollector"/> class. </summary>
        /// <param name="ver">The version.</param>
        /// <param name="wmiClassName">The path to the wmi.</param>
        /// <param name="wmiProperties">The fields.</param>
        /// <param name="appendMachineName">true to append machine name anywhere where it could be required (good practice to pass as true)</param>
        /// <param name="state">The state</param>
        public BaseWMINamedValuesCollector(SqlServerVersion ver, string wmiClassName, string[] wmiProperties, bool appendMachineName, CollectorState state)
            : base(BatchFinder.GetWMIObjProps(ver, wmiClassName, wmiProperties, appendMachineName), state)
        {
            // Keeps the class name, properties and machine-name flag so the direct WMI path can
            // rebuild the same query the batch uses.
            _wmiClassName = wmiClassName;
            _wmiProperties = wmiProperties;
            _appendMachineName = appendMachineName;
        }

        /// <summary>Initializes a new instance of the <see cref="BaseWMINamedValuesCollector"/> class. </summary>
        /// <param name="ver">The ver.</param>
        /// <param name="wmiClassName">Name of the wmi class.</param>
        /// <param name="wmiProperties">The wmi properties.</param>
        /// <param name="appendMachineName">true if machine name will be appended to queries</param>
        /// <param name="state">The state.</param>
        public BaseWMINamedValuesCollector(SqlServerVersion ver, string wmiClassName, BatchFinder.WmiObjectNameType[] wmiProperties, bool appendMachineName, CollectorState state)
            : base(BatchFinder.GetWMIObjProps(ver, wmiClassName, wmiProperties, appendMachineName), state)
        {
            _wmiClassName = wmiClassName;
            // Only the names are kept; the direct WMI path ignores the rest of each
            // WmiObjectNameType.
            _wmiProperties = GetPropertyNames(wmiProperties);
            _appendMachineName = appendMachineName;
        }

        /// <summary>Gets the property names from an array.</summary>
        /// <param name="wmiProperties">The wmi properties.</param>
        /// <returns>a PropertyData array.</returns>
        private string[] GetPropertyNames(BatchFinder.WmiObjectNameType[] wmiProperties)
        {
            if (wmiProperties == null)
            {
                return null;
            }

            // An empty array is treated like null, leaving the property list null.
            if (wmiProperties.Count() <= 0)
            {
                return null;
            }

            var pd = new List<string>(wmiProperties.Count());
            foreach (var p in wmiProperties)
            {
                pd.Add(p.Name);
            }

            return pd.ToArray();
        }

        /// <summary>Performs the collection</summary>
        protected override void RunInternal()
        {
            // Disable use of direct WMI query support unless explicitly requested
            // to avoid unintended changes in collection behavior
            bool directQuery = false;
            // With no state there is no WMI scope, so the SQL Server batch is the only route.
            if (State == null)
            {
                directQuery = true;
            }
            else if (!State.UseDirectWmi)
            {
                directQuery = true;
            }

            if (directQuery)
            {
                // Use the batch operation to get WMI data from SQL Server
                base.RunInternal();
                return;
            }

            // Direct query support - use .NET WMI support
            try
            {
                // This overload takes no PktPrivacy flag, so there is no access-denied retry here.
                var scope = State.GetWmiScope();
                if (scope == null)
                {
                    // A null scope means no direct WMI connection is available, so collection
                    // falls back to the SQL Server batch.
                    base.RunInternal();
                    return;
                }

                var query = new ObjectQuery(GetWQL(GetPropertyList()));

                var queryResults = new DataTable();
                queryResults.Columns.Add("Name");
                queryResults.Columns.Add("Value");
                var options = new EnumerationOptions();
                options.Timeout = TimeSpan.FromSeconds(GetTimeout());
                try
                {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query, options))
                    {
                        searcher.ForEachAndDispose(mo =>
                        {
                            // Rows are flat Name/Value pairs, so values from different WMI objects
                            // are told apart only by their order.
                            foreach (var p in _wmiProperties)
                            {
                                try
                                {
                                    var dr = queryResults.NewRow();
                                    dr["Name"] = p;
                                    // Array-valued properties are joined with commas, e.g.
                                    // {"a","b"} becomes "a,b".
                                    dr["Value"] = mo[p] == null ? string.Empty : mo.Properties[p].IsArray ? string.Join(",", (string[])mo[p]) : mo[p].ToString();
                                    queryResults.Rows.Add(dr);
                                }
                                catch (Exception exInner)
                                {
                                    // Unlike the enumeration collector, a failed property adds no
                                    // row at all.
                                    ExceptionLogger.Log(ClassName + string.Format(" - Failed to get property " + p), exInner);
                                }
                            }
                        });
                    }
                }
                catch (ManagementException ex)
                {
                    // A thread abort can surface as a ManagementException; it is rethrown, never
                    // retried.
                    if (Thread.CurrentThread.ThreadState == ThreadState.AbortRequested)
                    {
                        throw;
                    }

                    // Only a rejected query is retried property by property; other WMI failures
                    // reach the outer handler.
                    if (ex.ErrorCode != ManagementStatus.InvalidQuery)
                    {
                        throw;
                    }

                    // invalid wql query,
                    // try querying for each property:
                    queryResults.Rows.Clear();
                    ExceptionLogger.Log(ClassName + string.Format(" - Failed query wmi: {0}", query.QueryString), ex);

                    // try querying for each property
                    RetryQueryForEachProperty(queryResults);
                }

                // Marks the rows unchanged before the table is handed to AddSnapshot.
                queryResults.AcceptChanges();
                AddSnapshot(queryResults);
            }
            catch (Exception ex)
            {
                // When RetryOnError is set the caller handles the retry, so the exception is
                // rethrown; otherwise it is logged and no snapshot is added.
                if (!RetryOnError)
                {
                    // Include failed wmi class
                    LogDebug("Wmi Class: " + _wmiClassName);
                    ExceptionLogger.Log(ClassName + " Exception: ", ex);
                }
                else
                {
                    throw;
                }
            }
        }

        private void RetryQueryForEachProperty(DataTable dt)
        {
            LogDebug("RetryQueryForEachProperty() start");
            var scope = State.GetWmiScope();

            var options = new EnumerationOptions();
            options.Timeout = TimeSpan.FromSeconds(GetTimeout());
            // Each property gets its own query so that one rejected property does not lose the
            // others.
            foreach (var p in _wmiProperties)
            {
                try
                {
                    var query = new ObjectQuery(GetWQL(p));

                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query, options))
                    {
                        searcher.ForEachAndDispose(mo =>
                        {
                            var dr = dt.NewRow();
                            dr["Name"] = p;
                            dr["Value"] = mo[p] == null ? string.Empty : mo.Properties[p].IsArray ? string.Join(",", (string[])mo[p]) : mo[p].ToString();
                            dt.Rows.Add(dr);
                        });
                    }
                }
                catch (Exception ex)
                {
                    if (Thread.CurrentThread.ThreadState == ThreadState.AbortRequested)
                    {
                        throw;
                    }

                    ExceptionLogger.Log(ClassName + string.Format(" - Failed to get property " + p), ex);
                }
            }

            LogDebug("RetryQueryForEachProperty() complete");
        }

        /// <summary>Gets the WQL.</summary>
        /// <param name="props">The props.</param>
        /// <returns>a WQL string.</returns>
        private string GetWQL(string props)
        {
            var sb = new StringBuilder(256);
            sb.Append("select ");
            sb.Append(props);
            sb.Append(" from ");
            // A class name ending in "=@" is trimmed for WQL, e.g. "Win32_Service=@" becomes
            // "Win32_Service".
            sb.Append((_wmiClassName.EndsWith("=@")) ? _wmiClassName.Substring(0, _wmiClassName.Length - 2) : _wmiClassName);
            if (_appendMachineName)
            {
                try
                {
                    // The machine name goes inside a quoted literal, so it is escaped first; if
                    // looking up the name fails, the query runs with no where clause.
                    sb.Append(" where Name='" + EscapeWqlString(GetComputerNamePhysicalNetBIOS()) + "'");
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(string.Format("BaseWMINamedValuesCollector.GetWQL({0}) - Failed to get computer name", props), ex);
                }
            }

            return sb.ToString();
        }

        /// <summary>Escapes a value for use inside a quoted WQL string literal.</summary>
        /// <param name="value">The value.</param>
        /// <returns>the escaped value.</returns>
        private static string EscapeWqlString(string value)
        {
            // Backslashes are doubled before quotes are escaped; in the other order the backslash
            // added for a quote would be doubled too.
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>Gets the computer name.</summary>
        /// <returns>the computer name.</returns>
        private string GetComputerNamePhysicalNetBIOS()
        {
            // With no state the name is an empty string, giving the filter "Name=''".
            if (State == null)
            {
                return string.Empty;
            }

            if (State.Connection != null)
            {
                return SqlServerHelper.GetComputerNamePhysicalNetBIOS(State.Connection);
            }

            // A connection opened here only for the name lookup is disposed straight away.
            using (var conn = SqlServerHelper.OpenConnection(State.ConnectionInfo))
            {
                return SqlServerHelper.GetComputerNamePhysicalNetBIOS(conn);
            }
        }

        /// <summary>Gets the property list.</summary>
        /// <returns>a CSV list of property names.</returns>
        private string GetPropertyList()
        {
            if (_wmiProperties == null)
            {
                return string.Empty;
            }

            var sb = new StringBuilder(256);
            foreach (var s in _wmiProperties)
            {
                // Null or empty names are skipped so no stray ", " separators end up in the list.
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
    }
}

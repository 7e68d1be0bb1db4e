using System.Linq;
using System.Text;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.SqlServer;

namespace Melretro.SQLelements.Core.Batches
{
    /// <summary>
    /// The T-SQL batches the collectors run on monitored instances. Each is an embedded resource
    /// Batches\&lt;name&gt;.sql of this assembly; placeholders in its text are replaced by name.
    /// One text serves every supported version of SQL Server.
    /// </summary>
    internal static class BatchFinder
    {
        private const string ResourcePrefix = "Melretro.SQLelements.Core.Batches.";

        /// <summary>A placeholder of a batch and the text that replaces it.</summary>
        internal class ReplaceNameValue
        {
            public string Name { get; set; }
            public string Value { get; set; }
        }

        /// <summary>A WMI property a named-values batch reads.</summary>
        internal class WmiObjectNameType
        {
            public string Name { get; set; }
        }

        public static string GetBatch(string name, SqlServerVersion ver)
        {
            return GetBatch(name, new ReplaceNameValue[0], ver);
        }

        public static string GetBatch(string name, ReplaceNameValue[] replacements, SqlServerVersion ver)
        {
            var batch = new StringBuilder(ResourceHelper.GetEmbeddedResource(typeof(BatchFinder).Assembly, ResourcePrefix + name + ".sql"));
            foreach (var replacement in replacements)
            {
                batch.Replace(replacement.Name, replacement.Value);
            }
            return batch.ToString();
        }

        /// <summary>
        /// The batch that enumerates every object of a WMI class on the instance's host through
        /// the OLE Automation procedures, one row per property (see BaseWMIEnumCollector).
        /// </summary>
        public static string GetEnumWMI(SqlServerVersion ver, string wmiNamespace, string wmiClassName, string[] props)
        {
            return GetBatch("EnumWMI", WmiReplacements(wmiNamespace, wmiClassName, props, false, false), ver);
        }

        /// <summary>
        /// The batch that reads the named properties of a WMI class in root\cimv2 as Name/Value
        /// rows, optionally only of the object named after the instance's computer: the same walk
        /// as <see cref="GetEnumWMI"/>, returning its rows as pairs.
        /// </summary>
        public static string GetWMIObjProps(SqlServerVersion ver, string className, string[] props, bool appendMachineName)
        {
            return GetBatch("EnumWMI", WmiReplacements(WmiHelper.WMI_Namespace_CIMV2, className, props, appendMachineName, true), ver);
        }

        public static string GetWMIObjProps(SqlServerVersion ver, string className, WmiObjectNameType[] props, bool appendMachineName)
        {
            return GetWMIObjProps(ver, className, props.Select(p => p.Name).ToArray(), appendMachineName);
        }

        private static ReplaceNameValue[] WmiReplacements(string wmiNamespace, string wmiClassName, string[] props, bool appendMachineName, bool namedValues)
        {
            return new[]
            {
                new ReplaceNameValue { Name = "WMI_NAMESPACE", Value = SqlServerHelper.EscapeQuotes(wmiNamespace) },
                new ReplaceNameValue { Name = "WMI_CLASS_NAME", Value = SqlServerHelper.EscapeQuotes(wmiClassName) },
                new ReplaceNameValue { Name = "WMI_PROPERTY_NAMES", Value = SqlServerHelper.EscapeQuotes(string.Join(",", props)) },
                new ReplaceNameValue { Name = "WMI_APPEND_MACHINE_NAME", Value = appendMachineName ? "1" : "0" },
                new ReplaceNameValue { Name = "WMI_NAMED_VALUES", Value = namedValues ? "1" : "0" },
                new ReplaceNameValue { Name = "OLE_CONTEXT", Value = CoreSettings.OleContext.ToString() }
            };
        }
    }
}

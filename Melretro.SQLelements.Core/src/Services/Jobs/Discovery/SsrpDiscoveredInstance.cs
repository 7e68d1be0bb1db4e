namespace Melretro.SQLelements.Core.Services.Jobs.Discovery {
    using System;
    using System.Collections.Generic;
    using System.Net;

    /// <summary>
    /// One instance from a SQL Server Browser (SSRP) answer. A host answers for all its instances
    /// at once, so one answer yields one of these per instance.
    /// </summary>
    public class SsrpDiscoveredInstance {

        /// <summary>
        /// The name that marks the default instance of a server.
        /// </summary>
        private const string DefaultInstanceName = "MSSQLSERVER";

        public string ServerName { get; set; }

        public string InstanceName { get; set; }

        /// <summary>
        /// The TCP port the instance listens on; 0 when the answer lists no tcp entry.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// The named pipe, e.g. \\DB1\pipe\sql\query; null when the answer lists no np entry.
        /// </summary>
        public string Pipe { get; set; }

        /// <summary>
        /// The version as the browser reports it, e.g. "13.0.1601.5".
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// The address and port the answer came from.
        /// </summary>
        public IPEndPoint EndPoint { get; set; }

        /// <summary>
        /// Returns "SERVER" for the default instance and "SERVER\INSTANCE" for a named one, or null
        /// when the answer carried no server name.
        /// </summary>
        public string GetNormalizedName() {
            if (string.IsNullOrEmpty(ServerName)) {
                return null;
            }

            if (string.IsNullOrEmpty(InstanceName)
                || InstanceName.Equals(DefaultInstanceName, StringComparison.OrdinalIgnoreCase)) {
                return ServerName;
            }

            return ServerName + @"\" + InstanceName;
        }

        /// <summary>
        /// Parses the text of an SSRP answer ([MC-SQLR] RESP_DATA): name;value pairs separated by
        /// ';', each instance starting with ServerName and ending with ";;", e.g.
        /// "ServerName;DB1;InstanceName;SALES;IsClustered;No;Version;13.0.1601.5;tcp;1433;np;\\DB1\pipe\sql\query;;".
        /// Unknown keys (via, rpc, spx, adsp, bv) are skipped. Returns an empty list for empty text.
        /// </summary>
        /// <param name="text">The response data, without the SVR_RESP header.</param>
        /// <param name="endPoint">The address the answer came from.</param>
        internal static List<SsrpDiscoveredInstance> Parse(string text, IPEndPoint endPoint) {
            var result = new List<SsrpDiscoveredInstance>();
            if (string.IsNullOrEmpty(text)) {
                return result;
            }

            var tokens = text.TrimEnd('\0').Split(';');
            SsrpDiscoveredInstance current = null;
            var i = 0;
            while (i < tokens.Length) {
                var key = tokens[i].Trim();
                // An empty key is the second ';' of the ";;" that ends an instance.
                if (key.Length == 0) {
                    Add(result, current);
                    current = null;
                    i++;
                    continue;
                }

                var value = i + 1 < tokens.Length ? tokens[i + 1].Trim() : string.Empty;
                i += 2;

                // ServerName always opens a new instance, even if the previous one was not closed
                // by ";;".
                if (key.Equals("ServerName", StringComparison.OrdinalIgnoreCase)) {
                    Add(result, current);
                    current = new SsrpDiscoveredInstance { EndPoint = endPoint };
                }
                else if (current == null) {
                    current = new SsrpDiscoveredInstance { EndPoint = endPoint };
                }

                switch (key.ToLowerInvariant()) {
                    case "servername":
                        current.ServerName = value;
                        break;
                    case "instancename":
                        current.InstanceName = value;
                        break;
                    case "version":
                        current.Version = value;
                        break;
                    case "tcp":
                        int port;
                        current.Port = int.TryParse(value, out port) && port > 0 && port <= IPEndPoint.MaxPort ? port : 0;
                        break;
                    case "np":
                        current.Pipe = value;
                        break;
                }
            }

            Add(result, current);
            return result;
        }

        /// <summary>
        /// Keeps an instance only when it names a server or an instance.
        /// </summary>
        private static void Add(List<SsrpDiscoveredInstance> result, SsrpDiscoveredInstance instance) {
            if (instance == null) {
                return;
            }

            if (string.IsNullOrEmpty(instance.ServerName) && string.IsNullOrEmpty(instance.InstanceName)) {
                return;
            }

            result.Add(instance);
        }
    }
}

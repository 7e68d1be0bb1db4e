/*
 * Holds a fixed description of a SQL Server host: server name, instance name, optional network
 * name, clustering flag and version, all set once in the constructor. The combined server\instance
 * name is built on demand, and that name also stands in as the network name when none was given.
 */
using System;
using System.Resources;
using Melretro.SQLelements.Common.Helpers;

namespace Melretro.SQLelements.Common.SqlServer
{
    /// <summary>
    /// Defines an sql server instance/host.
    /// </summary>
    [Serializable]
    public sealed class SqlServerInstanceInfo
    {
        private readonly string serverName;
        private readonly string instanceName;
        private readonly string networkName;
        private readonly bool isClustered;
        private readonly SqlServerVersion version;

        /// <summary>
        /// Passes a null network name, so NetworkName always returns SqlServerName for objects
        /// built here.
        /// </summary>
        public SqlServerInstanceInfo(string serverName, string instanceName, bool isClustered, SqlServerVersion version) 
            : this (serverName, instanceName, null, isClustered, version) 
        {}

        /// <summary>
        /// Server name must be non-empty, instance name may be empty but not null, and network name
        /// is not checked, so null is allowed.
        /// </summary>
        public SqlServerInstanceInfo(string serverName, string instanceName, string networkName, bool isClustered, SqlServerVersion version)
        {
            ArgumentHelper.AssertNotNullOrEmpty(serverName, "serverName");
            ArgumentHelper.AssertNotNull(instanceName, "instanceName");
            ArgumentHelper.AssertNotNull(version, "version");

            this.serverName = serverName;
            this.instanceName = instanceName;
            this.networkName = networkName;
            this.isClustered = isClustered;
            this.version = version;
        }

        public string ServerName
        {
            get
            {
                return serverName;
            }
        }

        public string InstanceName
        {
            get
            {
                return instanceName;
            }
        }

        public string NetworkName
        {
            get
            {
                // A null network name falls back to the combined server\instance name.
                return networkName ?? SqlServerName;
            }
        }

        public bool IsClustered
        {
            get
            {
                return isClustered;
            }
        }

        public SqlServerVersion Version
        {
            get
            {
                return version;
            }
        }

        public string SqlServerName
        {
            // Trimming backslashes drops the separator when the instance name is empty, e.g.
            // "HOST" and "" give "HOST\", trimmed to "HOST", while "HOST" and "SQL1" give
            // "HOST\SQL1".
            get { return String.Format("{0}\\{1}", serverName, instanceName).Trim('\\'); }
        }

        public override string ToString()
        {
            return String.Format("SqlServerInstanceInfo [ServerName={0}, InstanceName={1}, IsClustered={2}, Version={3}]", serverName, instanceName, isClustered, version);
        }
    }
}

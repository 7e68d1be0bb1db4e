namespace Melretro.SQLelements.Core.Services.Collectors
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    using Melretro.SQLelements.Common.Helpers;
    using Melretro.SQLelements.Core.Services.Collectors.WMI;

    using TracerX;

    /// <summary>
    /// Collects Windows cluster information through the WMI MSCluster_Node class.
    /// </summary>
    internal class WMIMSClusterNodeCollector : BaseWMIEnumCollector
    {
        /// <summary>
        /// Gets a list of cluster nodes.
        /// </summary>
        public ReadOnlyCollection<WMIMSClusterNode> ClusterNodes
        {
            get
            {
                if (_clusterNodes == null) return null;
                if (_clusterNodes.Values == null) return null;
                return new ReadOnlyCollection<WMIMSClusterNode>(_clusterNodes.Values.ToList());
            }
        }

        public WMIMSClusterNode GetClusterNode(string name)
        {
            WMIMSClusterNode node = null;
            // Lookup is case-insensitive by lower-casing the name. Unlike the mount point lookup,
            // no alternate form is tried, and this returns null when no node matches.
            string key = name.ToLower();
            _clusterNodes.TryGetValue(key, out node);            

            return node;
        }

        private Dictionary<string, WMIMSClusterNode> _clusterNodes = new Dictionary<string, WMIMSClusterNode>();

        private static Logger _logX = Logger.GetLogger("WMIMSClusterNodeCollector");

        /// <summary>
        /// Initializes a new instance of the <see cref="WMIMSClusterNodeCollector"/> class.
        /// </summary>
        /// <param name="ver">The SQL Server version.</param>
        /// <param name="state">The initial collector state.</param>
        public WMIMSClusterNodeCollector(Melretro.SQLelements.Common.SqlServer.SqlServerVersion ver, CollectorState state) :
            base(ver, WmiHelper.WMI_Namespace_MSCluster, "MSCluster_Node", WMIMSClusterNode.GetPropNames(), state)
        {
            // Retrying after an error is turned off for this collector.
            this.RetryOnError = false;
        }

        /// <summary>
        /// Override the AddSnapshot function to add WMIMSClusterNode objects to our collection.
        /// </summary>
        /// <param name="wmiObjects">The list of WMIObjectProperties discovered.</param>
        protected override void AddSnapshot(List<WMIObjectProperties> wmiObjects)
        {
            try
            {
                WMIMSClusterNode node;
                foreach (WMIObjectProperties wmiObj in wmiObjects)
                {
                    node = new WMIMSClusterNode(wmiObj);
                    // Nodes with a blank name cannot be keyed, so they are skipped and logged.
                    if (!string.IsNullOrEmpty(node.Name))
                    {
                        var key = node.Name.ToLower();
                        // If two nodes share the same lower-case name, the later one replaces the
                        // earlier one.
                        if (_clusterNodes.ContainsKey(key))
                        {
                            _clusterNodes.Remove(key);
                        }

                        _clusterNodes.Add(key, node);
                    }
                    else
                    {
                        _logX.Info("WMIMSClusterNode object returned a mount point with blank name");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop. Nodes added before it stay, and the base
                // AddSnapshot still runs.
                _logX.Error(ex);
            }

            // The base class receives every object, including any that were skipped.
            base.AddSnapshot(wmiObjects);
        }
    }
}

/*
 * Holds the Name of one cluster-node WMI result; GetPropNames lists the single property the
 * constructor reads, so the two must stay in step.
 */
using System.Text;

namespace Melretro.SQLelements.Core.Services.Collectors.WMI
{
    internal class WMIMSClusterNode
    {
        public string Name { get; private set; }

        private WMIMSClusterNode() { }

        public WMIMSClusterNode(WMIObjectProperties props)
        {
            Name = props.GetString("Name");
        }

        internal static string[] GetPropNames()
        {
            return new string[] { "Name" };

        }
    }
}

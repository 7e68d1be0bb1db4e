using System;
using System.Management;
using Melretro.SQLelements.Common.Security;
using Microsoft.Win32;

namespace Melretro.SQLelements.Common.Helpers
{
    /// <summary>
    /// Connects to the WMI namespaces of a host, as the account of its Authentication token, and
    /// reads the host's registry through WMI's StdRegProv provider.
    /// </summary>
    public class WmiHelper
    {
        public const string WMI_Namespace_CIMV2 = @"root\cimv2";
        public const string WMI_Namespace_MSCluster = @"root\MSCluster";

        /// <summary>
        /// The account WMI connects as; null or an empty user name means the service's own account.
        /// </summary>
        public AuthToken Authentication { get; set; }

        /// <summary>
        /// Connects to the namespace on the machine, with packet privacy when asked (some hosts
        /// refuse anything less).
        /// </summary>
        public ManagementScope GetManagementScope(string wmiNamespace, string machineName, bool packetPrivacy)
        {
            ConnectionOptions options = new ConnectionOptions { Impersonation = ImpersonationLevel.Impersonate };
            if (Authentication != null && !String.IsNullOrEmpty(Authentication.Username))
            {
                options.Username = Authentication.Username;
                options.Password = Authentication.Password;
            }
            if (packetPrivacy)
            {
                options.Authentication = AuthenticationLevel.PacketPrivacy;
            }

            ManagementScope scope = new ManagementScope(String.Format(@"\\{0}\{1}", machineName, wmiNamespace), options);
            scope.Connect();
            return scope;
        }

        /// <summary>
        /// True when the machine is a node of a Windows failover cluster, that is when its cluster
        /// namespace lists nodes; a machine without that namespace is not clustered.
        /// </summary>
        public bool IsClustered(string machineName)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(GetManagementScope(WMI_Namespace_MSCluster, machineName, false), new ObjectQuery("select Name from MSCluster_Node")))
                using (ManagementObjectCollection nodes = searcher.Get())
                {
                    return nodes.Count > 0;
                }
            }
            catch (ManagementException)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the 64-bit registry view rather than the one matching this process.
        /// </summary>
        public bool Use64BitRegistry { get; set; }

        public string[] GetRegistryMultiStringValue(string hostname, RegistryHive hive, string keyName, string valueName)
        {
            return (string[])GetRegistryValue(hostname, "GetMultiStringValue", hive, keyName, valueName);
        }

        public string GetRegistryStringValue(string hostname, RegistryHive hive, string keyName, string valueName)
        {
            return (string)GetRegistryValue(hostname, "GetStringValue", hive, keyName, valueName);
        }

        private object GetRegistryValue(string hostname, string method, RegistryHive hive, string keyName, string valueName)
        {
            ConnectionOptions options = new ConnectionOptions();
            if (Use64BitRegistry)
            {
                options.Context.Add("__ProviderArchitecture", 64);
                options.Context.Add("__RequiredArchitecture", true);
            }

            ManagementScope scope = new ManagementScope(String.Format(@"\\{0}\root\default", hostname), options);
            using (ManagementClass registry = new ManagementClass(scope, new ManagementPath("StdRegProv"), null))
            using (ManagementBaseObject parameters = registry.GetMethodParameters(method))
            {
                // StdRegProv takes the hive as its predefined handle, e.g. 0x80000002 for HKEY_LOCAL_MACHINE.
                parameters["hDefKey"] = unchecked((uint)(int)hive);
                parameters["sSubKeyName"] = keyName;
                parameters["sValueName"] = valueName;
                using (ManagementBaseObject result = registry.InvokeMethod(method, parameters, null))
                {
                    return result["sValue"];
                }
            }
        }
    }
}

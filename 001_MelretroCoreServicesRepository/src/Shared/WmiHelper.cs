using System;
using System.Management;
using Microsoft.Win32;

namespace Melretro.SQLelements.Common.Helpers
{
    /// <summary>
    /// Reads a host's registry through WMI's StdRegProv provider.
    /// </summary>
    public class WmiHelper
    {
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

/*
 * Holds one computer-system WMI result in read-only properties. The constructor reads each value
 * from a WMIObjectProperties by property name, then derives IsVirtual from the manufacturer and
 * model strings. GetPropNames supplies the names to request, and the list depends on vmajor, so
 * the query list and the constructor's reads must be kept aligned when a property is added.
 */
using System;
using System.Linq;
using System.Text;

namespace Melretro.SQLelements.Core.Services.Collectors.WMI
{
    internal class WMIComputerSystem
    {
        public string Manufacturer { get; private set; }
        public int NumberOfProcessors { get; private set; }
        public int NumberOfLogicalProcessors { get; private set; }
        public long TotalPhysicalMemory { get; private set; }
        public string Model { get; private set; }
        public bool IsVirtual { get; private set; }
        public string Name { get; private set; }
        public string DNSHostName { get; private set; }
        public string Domain { get; private set; }
        public short CurrentTimeZone {get; private set; }
        
        private WMIComputerSystem() { }

        public WMIComputerSystem(WMIObjectProperties props)
        {
            Manufacturer = props.GetString("Manufacturer");
            NumberOfProcessors = props.GetInt32("NumberOfProcessors");
            NumberOfLogicalProcessors = props.GetInt32("NumberOfLogicalProcessors");
            TotalPhysicalMemory = props.GetInt64("TotalPhysicalMemory");
            Model = props.GetString("Model");
            Name = props.GetString("Name");
            DNSHostName = props.GetString("DNSHostName");
            Domain = props.GetString("Domain");
            CurrentTimeZone = props.GetInt16("CurrentTimeZone");
            // Set last because AmIVirtual reads Manufacturer and Model, which must already be
            // assigned; moved earlier, it would see both as null and return false.
            IsVirtual = AmIVirtual();
        }
        
        /// <summary>
        /// Matching ignores case through ToUpper: a manufacturer containing MICROSOFT or VMWARE, or
        /// a model containing VIRTUAL (for example "Virtual Machine"), gives true; when both are
        /// null or empty the result is false.
        /// </summary>
        public bool AmIVirtual()
        {
            if (!string.IsNullOrEmpty(Manufacturer))
            {
                if (Manufacturer.ToUpper().Contains("MICROSOFT") || Manufacturer.ToUpper().Contains("VMWARE"))
                    return true;
            }

            if (!string.IsNullOrEmpty(Model) && Model.ToUpper().Contains("VIRTUAL"))
                return true;
            return false;
        }

        internal static string[] GetPropNames(int vmajor)
        {
            // When vmajor is below 6 (for example 5), seven names are returned without
            // NumberOfProcessors and NumberOfLogicalProcessors; from 6 up, all nine are returned.
            if (vmajor < 6)
	            return new string[] { "Manufacturer", 
                                      "TotalPhysicalMemory", 
                                      "Model",
                                      "Name",
                                      "DNSHostName",
                                      "Domain", 
                                      "CurrentTimeZone" };
			return new string[] { "Manufacturer", 
                                  "NumberOfProcessors",
                                  "NumberOfLogicalProcessors",
                                  "TotalPhysicalMemory", 
                                  "Model",
                                  "Name",
                                  "DNSHostName",
                                  "Domain", 
                                  "CurrentTimeZone" };
        }

    }
}

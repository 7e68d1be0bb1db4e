/*
 * Flat serializable copy of a core server configuration record holding hardware, operating system,
 * service pack, CPU, memory and clustering facts. The internal constructor copies every field one
 * to one from Core.Repository.Data.ServerConfiguration with no conversion, so a member added on
 * either side needs a matching property and assignment here. The parameterless constructor exists
 * for the serializer.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [DataContract]
    public class WebServerConfiguration
    {
        #region Constructors

        public WebServerConfiguration()
        {
        }

        #endregion

        #region Properties

        [DataMember]
        public int ID { get; set; }

        [DataMember]
        public int ServerID { get; set; }

        [DataMember]
        public string Manufacturer { get; set; }

        [DataMember]
        public string Os { get; set; }

        [DataMember]
        public string OsVersion { get; set; }

        /// <summary>
        /// Service pack versions are short, matching the core fields assigned to them in the
        /// constructor.
        /// </summary>
        [DataMember]
        public short SpMajorVersion { get; set; }

        [DataMember]
        public short SpMinorVersion { get; set; }

        [DataMember]
        public string Model { get; set; }

        [DataMember]
        public bool IsVirtual { get; set; }

        [DataMember]
        public int PhysicalCores { get; set; }

        [DataMember]
        public int LogicalCores { get; set; }

        /// <summary>
        /// Memory is a long, so values above the int range survive the copy from the core record.
        /// </summary>
        [DataMember]
        public long TotalPhysicalMemory { get; set; }

        [DataMember]
        public double UtcOffset { get; set; }

        /// <summary>
        /// CPU speeds are kept as a string rather than a number, so the constructor passes them
        /// through exactly as the core record holds them.
        /// </summary>
        [DataMember]
        public string CpuSpeedsMhz { get; set; }

        [DataMember]
        public string CpuName { get; set; }

        [DataMember]
        public bool Clustered { get; set; }

        #endregion

        #region Methods

        internal WebServerConfiguration(Core.Repository.Data.ServerConfiguration sc)
        {
            // A null source returns early, leaving every member at its zero, false or null
            // default.
            if (sc == null) return;

            ID = sc.ID;
            ServerID = sc.ServerID;
            Manufacturer = sc.Manufacturer;
            Os = sc.Os;
            OsVersion = sc.OsVersion;
            SpMajorVersion = sc.SpMajorVersion;
            SpMinorVersion = sc.SpMinorVersion;
            Model = sc.Model;
            IsVirtual = sc.IsVirtual;
            PhysicalCores = sc.PhysicalCores;
            LogicalCores = sc.LogicalCores;
            TotalPhysicalMemory = sc.TotalPhysicalMemory;
            UtcOffset = sc.UtcOffset;
            CpuSpeedsMhz = sc.CpuSpeedsMhz;
            CpuName = sc.CpuName;
            Clustered = sc.Clustered;
        }

        #endregion
    }
}

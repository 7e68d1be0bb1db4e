/*
 * Carries one server's hardware and operating system snapshot between SqlDataReader rows and SQL
 * parameters. The reader constructor maps each column onto a property.
 * ServerConfigurationCollection builds one object per row until the reader is exhausted.
 * GetSqlParameters turns the properties back into named, typed parameters. The ID is not included,
 * and a caller can append one extra parameter. Equality uses only the record's ID and its server.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.Extensions;

namespace Melretro.SQLelements.Core.Repository.Data {
    [Serializable]
    internal class ServerConfiguration : ICloneable {
        public int ID { get; set; }
        public int ServerID { get; set; }
        public string Manufacturer { get; set; }
        public string Os { get; set; }
        public string OsVersion { get; set; }
        public short SpMajorVersion { get; set; }
        public short SpMinorVersion { get; set; }
        public string Model { get; set; }
        public bool IsVirtual { get; set; }
        public int PhysicalCores { get; set; }
        public int LogicalCores { get; set; }
        public long TotalPhysicalMemory { get; set; }
        public double UtcOffset { get; set; }
        public string CpuSpeedsMhz { get; set; }
        public string CpuName { get; set; }
        public bool Clustered { get; set; }

        public ServerConfiguration() {
        }

        public ServerConfiguration(SqlDataReader r) {
            ID = r.ReadColumn<int>("server_configuration_id");
            ServerID = r.ReadColumn<int>("server_id");
            Manufacturer = r.ReadColumn<string>("manufacturer");
            Os = r.ReadColumn<string>("os");
            OsVersion = r.ReadColumn<string>("os_version");
            SpMajorVersion = r.ReadColumn<short>("sp_major_version");
            SpMinorVersion = r.ReadColumn<short>("sp_minor_version");
            Model = r.ReadColumn<string>("model");
            IsVirtual = r.ReadColumn<bool>("is_virtual");
            PhysicalCores = r.ReadColumn<int>("physical_cores");
            LogicalCores = r.ReadColumn<int>("logical_cores");
            TotalPhysicalMemory = r.ReadColumn<long>("total_physical_memory");
            UtcOffset = r.ReadColumn<double>("utc_offset");
            CpuSpeedsMhz = r.ReadColumn<string>("cpu_speeds_mhz");
            CpuName = r.ReadColumn<string>("cpu_name");
            Clustered = r.ReadColumn<bool>("clustered");
        }

        #region ICloneable Members
        public object Clone() {
            ServerConfiguration sc = (ServerConfiguration)this.MemberwiseClone();
            return sc;
        }
        #endregion

        public override int GetHashCode() {
            return ID.GetHashCode();
        }

        /// <summary>
        /// Only ServerID and ID decide equality, so two snapshots of the same record with different
        /// hardware values compare equal. The ID-only hash stays consistent because equal objects
        /// share an ID.
        /// </summary>
        public override bool Equals(object obj) {
            ServerConfiguration temp = obj as ServerConfiguration;
            if (temp == null) {
                return base.Equals(obj);
            } else {
                return this.ServerID == temp.ServerID && this.ID == temp.ID;
            }
        }

        /// <summary>
        /// Builds the standard list and appends p at the end when it is not null, so the extra
        /// parameter always follows the fifteen field parameters.
        /// </summary>
        public List<SqlParameter> GetSqlParameters(SqlParameter p) {
            List<SqlParameter> prms = GetSqlParameters();
            if (p != null)
                prms.Add(p);
            return prms;
        }

        /// <summary>
        /// Manufacturer, Os, OsVersion and Model are sent as nvarchar(128) and never as null: null
        /// or empty becomes "", and anything else is trimmed, so " abc " is sent as "abc" and " "
        /// as "". CpuSpeedsMhz and CpuName pass through untouched with size -1, the ADO.NET size
        /// for nvarchar(max). UtcOffset is a double but is sent as Decimal.
        /// </summary>
        public List<SqlParameter> GetSqlParameters() {
            return new List<SqlParameter>{
                SqlServerHelper.NewParameter("@server_id", System.Data.SqlDbType.Int, ServerID),
                SqlServerHelper.NewParameter("@manufacturer", System.Data.SqlDbType.NVarChar, 128, (string.IsNullOrEmpty(Manufacturer) ? "" : Manufacturer.Trim())),
                SqlServerHelper.NewParameter("@os", System.Data.SqlDbType.NVarChar, 128, (string.IsNullOrEmpty(Os) ? "" : Os.Trim())),
                SqlServerHelper.NewParameter("@os_version", System.Data.SqlDbType.NVarChar, 128, (string.IsNullOrEmpty(OsVersion) ? "" : OsVersion.Trim())),
                SqlServerHelper.NewParameter("@sp_major_version", System.Data.SqlDbType.SmallInt, SpMajorVersion),
                SqlServerHelper.NewParameter("@sp_minor_version", System.Data.SqlDbType.SmallInt, SpMinorVersion),
                SqlServerHelper.NewParameter("@model", System.Data.SqlDbType.NVarChar, 128, string.IsNullOrEmpty(Model) ? "" : Model.Trim()),
                SqlServerHelper.NewParameter("@is_virtual", System.Data.SqlDbType.Bit, IsVirtual),
                SqlServerHelper.NewParameter("@physical_cores", System.Data.SqlDbType.Int, PhysicalCores),
                SqlServerHelper.NewParameter("@logical_cores", System.Data.SqlDbType.Int, LogicalCores),
                SqlServerHelper.NewParameter("@total_physical_memory", System.Data.SqlDbType.BigInt, TotalPhysicalMemory),
                SqlServerHelper.NewParameter("@utc_offset", System.Data.SqlDbType.Decimal, UtcOffset),
                SqlServerHelper.NewParameter("@cpu_speeds_mhz", System.Data.SqlDbType.NVarChar, -1, CpuSpeedsMhz),
                SqlServerHelper.NewParameter("@cpu_name", System.Data.SqlDbType.NVarChar, -1, CpuName),
                SqlServerHelper.NewParameter("@clustered", System.Data.SqlDbType.Bit, Clustered)};
        }
    }

    internal class ServerConfigurationCollection : List<ServerConfiguration> {
        public ServerConfigurationCollection() {
        }

        /// <summary>
        /// Reads until Read() returns false, so an empty result set gives an empty list and the
        /// reader ends past its last row.
        /// </summary>
        public ServerConfigurationCollection(SqlDataReader r)
            : this() {
            while (r.Read()) {
                this.Add(new ServerConfiguration(r));
            }
        }
    }

}

/*
 * Holds mount point rows read from SqlDataReader. MountPointCollection drains the reader and
 * builds one MountPoint per row from that row's columns. Each MountPoint carries found,
 * last-update and removed timestamps, and compares by ID, name, device and instance.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.Extensions;

namespace Melretro.SQLelements.Core.Repository.Data {
    internal class MountPointCollection : List<MountPoint> {
        public MountPointCollection() {
        }

        public MountPointCollection(SqlDataReader r) : this() {
            while (r.Read()) {
                this.Add(new MountPoint(r));
            }
        }
    }

    [Serializable]
    internal class MountPoint : ICloneable {
        public string Name { get; set; }
        public int ID { get; set; }
        public int InstanceID { get; set; }
        public string DeviceID { get; set; }
        public DateTime LastUpdate { get; set; }
        public DateTime Found { get; set; }
        public DateTime Removed { get; set; }

        /// <summary>
        /// Removal is not stored as a flag: it is derived from the Removed timestamp through the
        /// IsValid extension.
        /// </summary>
        public bool IsRemoved
        {
            get { return Removed.IsValid(); }
        }

        public MountPoint() {
        }

        public MountPoint(SqlDataReader r) {
            Name = r.ReadColumn<string>("name");
            ID = r.ReadColumn<int>("mount_point_id");
            InstanceID = r.ReadColumn<int>("instance_id");
            DeviceID = r.ReadColumn<string>("device_id");
            LastUpdate = r.ReadColumn<DateTime>("last_update");
            Found = r.ReadColumn<DateTime>("found");
            Removed = r.ReadColumn<DateTime>("removed");
        }

        #region ICloneable Members
        public object Clone() {
            return this.MemberwiseClone();
        }

        #endregion

        public override int GetHashCode() {
            return ID.GetHashCode();
        }

        /// <summary>
        /// Timestamps are left out, so two reads of the same mount point with different LastUpdate
        /// values still compare equal. The hash uses ID alone, which equal objects share.
        /// </summary>
        public override bool Equals(object obj) {
            MountPoint temp = obj as MountPoint;
            if (temp == null) {
                return base.Equals(obj);
            } else {
                return this.ID == temp.ID && this.Name == temp.Name && this.DeviceID == temp.DeviceID && this.InstanceID == temp.InstanceID;
            }
        }
    }
}

/*
 * Holds timestamped capacity and free-space samples for a volume, read from SqlDataReader rows.
 * The collection builds one sample per row until the reader runs out. Each sample is identified by
 * its ID alone.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Extensions;

namespace Melretro.SQLelements.Core.Repository.Data {
    [Serializable]
    internal class VolumeCapacityHistory:ICloneable {
        public int ID { get; set; }
        public int VolumeID { get; set; }
        public Int64 Capacity { get; set; }
        public Int64 FreeSpace { get; set; }
        public DateTime Timestamp { get; set; }
        
        public VolumeCapacityHistory() {
        }

        public VolumeCapacityHistory(SqlDataReader r) {
            ID = r.ReadColumn<int>("volume_capacity_history_id");
            VolumeID = r.ReadColumn<int>("volume_id");
            Capacity = r.ReadColumn<Int64>("capacity");
            FreeSpace = r.ReadColumn<Int64>("free_space");
            Timestamp = r.ReadColumn<DateTime>("timestamp");
        }

        #region ICloneable Members
        /// <summary>
        /// MemberwiseClone returns an object of this same type, so the as cast always succeeds.
        /// </summary>
        public object Clone() {
            return this.MemberwiseClone() as VolumeCapacityHistory;
        }

        #endregion

        public override int GetHashCode() {
            return ID.GetHashCode();
        }

        /// <summary>
        /// Only ID counts, so two samples with the same ID are equal even if their volume, sizes or
        /// timestamp differ.
        /// </summary>
        public override bool Equals(object obj) {
            VolumeCapacityHistory temp = obj as VolumeCapacityHistory;
            if (temp == null) {
                return base.Equals(obj);
            } else {
                return this.ID == temp.ID;
            }
        }
    }

    internal class VolumeCapacityHistoryCollection : List<VolumeCapacityHistory> {
        public VolumeCapacityHistoryCollection() {
        }

        /// <summary>
        /// Consumes the reader to its end, and an empty result set gives an empty list.
        /// </summary>
        public VolumeCapacityHistoryCollection(SqlDataReader r) : this() {
            while (r.Read()) {
                this.Add(new VolumeCapacityHistory(r));
            }
        }
    }
}

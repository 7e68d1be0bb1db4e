/*
 * Holds timestamped IO samples for a volume, with the reads, writes, queue-length and disk-time
 * counters also found on Volume. VolumeIoHistoryCollection turns each reader row into one sample
 * until Read() returns false. Samples are identified by ID only.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Extensions;

namespace Melretro.SQLelements.Core.Repository.Data {
    [Serializable]
    internal class VolumeIoHistory:ICloneable {
        public int ID { get; set; }
        public int VolumeID { get; set; }
        public UInt32 DiskReadsPerSec { get; set; }
        public UInt32 DiskWritesPerSec { get; set; }
        public UInt64 AvgDiskQueueLength { get; set; }
        public UInt64 PercentDiskTime { get; set; }
        public UInt64 PercentIdleTime { get; set; }
        public DateTime IoDate { get; set; }
        
        public VolumeIoHistory() {
        }

        /// <summary>
        /// The counter columns are read as uint and ulong, matching their properties. The reader
        /// must already be on a row.
        /// </summary>
        public VolumeIoHistory(SqlDataReader r) {
            ID = r.ReadColumn<int>("volume_io_history_id");
            VolumeID = r.ReadColumn<int>("volume_id");
            DiskReadsPerSec = r.ReadColumn<uint>("reads_per_sec");
            DiskWritesPerSec = r.ReadColumn<uint>("writes_per_sec");
            AvgDiskQueueLength = r.ReadColumn<ulong>("avg_queue_length");
            PercentDiskTime = r.ReadColumn<ulong>("percent_disk_time");
            PercentIdleTime = r.ReadColumn<ulong>("percent_idle_time");
            IoDate = r.ReadColumn<DateTime>("io_date");
        }

        #region ICloneable Members
        /// <summary>
        /// The as cast cannot fail, since MemberwiseClone keeps the runtime type, and the shallow
        /// copy shares nothing mutable.
        /// </summary>
        public object Clone() {
            return this.MemberwiseClone() as VolumeIoHistory;
        }

        #endregion

        public override int GetHashCode() {
            return ID.GetHashCode();
        }

        /// <summary>
        /// Equality rests on ID alone, matching the hash code. A non-VolumeIoHistory or null gives
        /// false through reference equality.
        /// </summary>
        public override bool Equals(object obj) {
            VolumeIoHistory temp = obj as VolumeIoHistory;
            if (temp == null) {
                return base.Equals(obj);
            } else {
                return this.ID == temp.ID;
            }
        }
    }

    internal class VolumeIoHistoryCollection : List<VolumeIoHistory> {
        public VolumeIoHistoryCollection() {
        }

        /// <summary>
        /// Reads every remaining row, so the reader ends exhausted.
        /// </summary>
        public VolumeIoHistoryCollection(SqlDataReader r) : this() {
            while (r.Read()) {
                this.Add(new VolumeIoHistory(r));
            }
        }
    }
}

/*
 * Holds disk volume rows read from SqlDataReader. Each Volume carries current capacity, free
 * space, IO counters and found, last-update and removed timestamps. VolumeCollection builds one
 * Volume per row until the reader is exhausted. Identity rests on ID, name, device and instance
 * rather than on the measurements.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Extensions;

namespace Melretro.SQLelements.Core.Repository.Data {
    [Serializable]
    internal class Volume : ICloneable {
        public string Name { get; set; }
        public int ID { get; set; }
        public int InstanceID { get; set; }
        public string DeviceID { get; set; }
        public string DriveLetter { get; set; }
        public int DriveType { get; set; }
        public Int64 Capacity { get; set; }
        public Int64 FreeSpace { get; set; }
        public UInt32 DiskReadsPerSec { get; set; }
        public UInt32 DiskWritesPerSec { get; set; }
        public UInt64 AvgDiskQueueLength { get; set; }
        public UInt64 PercentDiskTime { get; set; }
        public UInt64 PercentIdleTime { get; set; }
        public DateTime IoDate { get; set; }
        public DateTime LastUpdate { get; set; }
        public DateTime Found { get; set; }
        public DateTime Removed { get; set; }

        /// <summary>
        /// Removal is derived from the Removed timestamp through the IsValid extension, not stored
        /// as a separate flag.
        /// </summary>
        public bool IsRemoved
        {
            get { return Removed.IsValid(); }
        }

        public Volume()  {
        }

        /// <summary>
        /// Reads the reader's current row, so Read() must already have returned true. The IO
        /// counters are read as unsigned types that match their properties.
        /// </summary>
        public Volume(SqlDataReader r) {
           Name = r.ReadColumn<string>("name");
            ID = r.ReadColumn<int>("volume_id");
            InstanceID = r.ReadColumn<int>("instance_id");
            Capacity = r.ReadColumn<Int64>("capacity");
            FreeSpace = r.ReadColumn<Int64>("free_space");
            DeviceID = r.ReadColumn<string>("device_id");
            DriveLetter = r.ReadColumn<string>("drive_letter");
            DriveType = r.ReadColumn<int>("drive_type");
            DiskReadsPerSec = r.ReadColumn<uint>("reads_per_sec");
            DiskWritesPerSec = r.ReadColumn<uint>("writes_per_sec");
            AvgDiskQueueLength = r.ReadColumn<ulong>("avg_queue_length");
            PercentDiskTime = r.ReadColumn<ulong>("percent_disk_time");
            PercentIdleTime = r.ReadColumn<ulong>("percent_idle_time");
            IoDate = r.ReadColumn<DateTime>("io_date");
            LastUpdate = r.ReadColumn<DateTime>("last_update");
            Found = r.ReadColumn<DateTime>("found");
            Removed = r.ReadColumn<DateTime>("removed"); 
        }

        #region ICloneable Members
        /// <summary>
        /// A shallow copy suffices because every field is a string or a value type.
        /// </summary>
        public object Clone() {
            return this.MemberwiseClone();
        }

        #endregion

        public override int GetHashCode() {
            return ID.GetHashCode();
        }

        /// <summary>
        /// Capacity, free space and IO counters are ignored, so two reads of one volume with
        /// different free space compare equal. A non-Volume or null falls back to reference
        /// equality and gives false.
        /// </summary>
        public override bool Equals(object obj) {
            Volume temp = obj as Volume;
            if (temp == null) {
                return base.Equals(obj);
            } else {
                return this.ID == temp.ID && this.Name == temp.Name && this.DeviceID == temp.DeviceID && this.InstanceID == temp.InstanceID;
            }
        }
    }

    internal class VolumeCollection : List<Volume> {
        public VolumeCollection() {
        }

        /// <summary>
        /// An empty result set gives an empty list.
        /// </summary>
        public VolumeCollection(SqlDataReader r) : this() {
            while (r.Read()) {
                this.Add(new Volume(r));
            }
        }
    }
}

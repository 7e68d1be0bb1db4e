/*
 * Exposes a disk volume record, with capacity, free space and I/O counters, as a data contract
 * built from the internal Volume type. The constructor copies seventeen values and translates the
 * instance ID through InstanceManager.GetUnifiedInstanceID. Equality and hashing look only at
 * identity, sizes and timestamps, not at the drive details or counters.
 */
using System;
using System.Runtime.Serialization;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Core;
using Melretro.SQLelements.Core.Repository.Data;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [DataContract]
    public class SQLInstanceVolume
    {
        public SQLInstanceVolume()
        {
            
        }

        /// <summary>
        /// A null volume leaves every property at its default; for example Capacity and FreeSpace
        /// are 0 and IoDate is DateTime.MinValue.
        /// </summary>
        internal SQLInstanceVolume(Volume v)
        {
            if (v == null)
            {
                return;
            }

            ID = v.ID;
            Name = v.Name;
            UnifiedInstanceID = InstanceManager.GetUnifiedInstanceID(v.InstanceID);
            DeviceID = v.DeviceID;
            Capacity = v.Capacity;
            Found = v.Found;
            FreeSpace = v.FreeSpace;
            LastUpdate = v.LastUpdate;
            Removed = v.Removed;
            DriveLetter = v.DriveLetter;
            DriveType = v.DriveType;
            DiskReadsPerSec = v.DiskReadsPerSec;
            DiskWritesPerSec = v.DiskWritesPerSec;
            AvgDiskQueueLength = v.AvgDiskQueueLength;
            PercentDiskTime = v.PercentDiskTime;
            PercentIdleTime = v.PercentIdleTime;
            IoDate = v.IoDate;
        }

        [DataMember(Order = 1)]
        public int ID { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        /// <summary>
        /// Serialized under the name InstanceID, while the property holds the unified value.
        /// </summary>
        [DataMember(Order = 3, Name="InstanceID")]
        public int UnifiedInstanceID { get; set; }

        [DataMember(Order = 4)]
        public string DeviceID { get; set; }

        [DataMember(Order = 5)]
        public long Capacity { get; set; }

        [DataMember(Order = 6)]
        public long FreeSpace { get; set; }

        [DataMember(Order = 7)]
        public DateTime LastUpdate { get; set; }

        [DataMember(Order = 8)]
        public DateTime Found { get; set; }

        [DataMember(Order = 9)]
        public DateTime Removed { get; set; }

        /// <summary>
        /// The members from here on set no Order. DataContractSerializer writes such members first,
        /// sorted alphabetically, so on the wire they come before ID and the other ordered members.
        /// </summary>
        [DataMember]
        public string DriveLetter { get; set; }

        [DataMember]
        public int DriveType { get; set; }

        [DataMember]
        public uint DiskReadsPerSec { get; set; }

        [DataMember]
        public uint DiskWritesPerSec { get; set; }

        [DataMember]
        public ulong AvgDiskQueueLength { get; set; }

        [DataMember]
        public ulong PercentDiskTime { get; set; }

        [DataMember]
        public ulong PercentIdleTime { get; set; }

        [DataMember]
        public DateTime IoDate { get; set; }

        public override bool Equals(object obj)
        {
            return Equals(obj as SQLInstanceVolume);
        }

        public bool Equals(SQLInstanceVolume obj)
        {
            if (obj == null)
            {
                return base.Equals(obj);
            }

            // Only the nine ordered members take part. DriveLetter, DriveType, the I/O counters
            // and IoDate are ignored, so two snapshots that differ only in those values compare
            // equal.
            return ID == obj.ID
                && UnifiedInstanceID == obj.UnifiedInstanceID
                && DeviceID == obj.DeviceID
                && Capacity == obj.Capacity
                && FreeSpace == obj.FreeSpace
                && LastUpdate == obj.LastUpdate
                && Found == obj.Found
                && Removed == obj.Removed
                && Name == obj.Name;
        }

        public override int GetHashCode()
        {
            // Equal volumes have equal names, so hashing on Name agrees with Equals.
            return Name.GetHashCode();
        }
    }
}

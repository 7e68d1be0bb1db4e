/*
 * Exposes a mount point record as a data contract and converts it to and from the internal
 * MountPoint type. The constructor copies the identity, the device and the three timestamps,
 * mapping the instance ID through InstanceManager.GetUnifiedInstanceID. ToMountPoint copies them
 * back, mapping the ID through GetProductInstanceID. Equality covers all seven properties, and the
 * hash uses Name.
 */
using System;
using System.Runtime.Serialization;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Core;
using Melretro.SQLelements.Core.Repository.Data;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [DataContract]
    public class SQLInstanceMountPoint
    {
        public SQLInstanceMountPoint()
        {
            
        }

        /// <summary>
        /// A null mount point leaves every property at its default: 0 for the IDs, null for the
        /// strings and DateTime.MinValue for the three dates.
        /// </summary>
        internal SQLInstanceMountPoint(MountPoint mp)
        {
            if (mp == null)
            {
                return;
            }

            ID = mp.ID;
            Name = mp.Name;
            UnifiedInstanceID = InstanceManager.GetUnifiedInstanceID(mp.InstanceID);
            DeviceID = mp.DeviceID;
            Found = mp.Found;
            LastUpdate = mp.LastUpdate;
            Removed = mp.Removed;
        }

        [DataMember(Order = 1)]
        public int ID { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        /// <summary>
        /// Serialized under the name InstanceID, while the property holds the value from
        /// GetUnifiedInstanceID.
        /// </summary>
        [DataMember(Order = 3, Name="InstanceID")]
        public int UnifiedInstanceID { get; set; }

        [DataMember(Order = 4)]
        public string DeviceID { get; set; }

        [DataMember(Order = 5)]
        public DateTime LastUpdate { get; set; }

        [DataMember(Order = 6)]
        public DateTime Found { get; set; }

        [DataMember(Order = 7)]
        public DateTime Removed { get; set; }

        /// <summary>
        /// Only InstanceID is converted, from the unified value back; the other six properties pass
        /// through unchanged.
        /// </summary>
        internal MountPoint ToMountPoint()
        {
            return new MountPoint
                       {
                           ID =ID,
                           Name = Name,
                           DeviceID = DeviceID,
                           LastUpdate = LastUpdate,
                           Found = Found,
                           Removed = Removed,
                           InstanceID = InstanceManager.GetProductInstanceID(UnifiedInstanceID)
                       };
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SQLInstanceMountPoint);
        }

        public bool Equals(SQLInstanceMountPoint obj)
        {
            if (obj == null)
            {
                return base.Equals(obj);
            }

            // DateTime == compares ticks only, so two dates with the same ticks but a different
            // Kind still count as equal here.
            return ID == obj.ID
                && UnifiedInstanceID == obj.UnifiedInstanceID 
                && DeviceID == obj.DeviceID 
                && LastUpdate == obj.LastUpdate 
                && Found == obj.Found 
                && Removed == obj.Removed
                && Name == obj.Name;
        }

        public override int GetHashCode()
        {
            // Equal mount points have equal names, so hashing on Name keeps the hash in agreement
            // with Equals.
            return Name.GetHashCode();
        }
    }
}

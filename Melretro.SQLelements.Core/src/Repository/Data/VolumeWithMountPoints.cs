using System;
using System.Collections.Generic;

namespace Melretro.SQLelements.Core.Repository.Data
{
    /// <summary>
    /// A volume with the directories it is mounted at; IsAlertable is set once a database file
    /// is found on it.
    /// </summary>
    [Serializable]
    internal class VolumeWithMountPoints : Volume
    {
        public VolumeWithMountPoints(Volume volume, IEnumerable<string> mountPoints)
        {
            Name = volume.Name;
            ID = volume.ID;
            InstanceID = volume.InstanceID;
            DeviceID = volume.DeviceID;
            Capacity = volume.Capacity;
            FreeSpace = volume.FreeSpace;
            MountPoints = new List<string>(mountPoints);
        }

        public List<string> MountPoints { get; private set; }

        public bool IsAlertable { get; set; }
    }
}

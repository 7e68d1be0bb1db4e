using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.SQLelements.Core.Repository.Data;

namespace Melretro.SQLelements.Core.Repository.Types
{
    /// <summary>
    /// An instance's volumes by every path they are reached by (the volume's own name and its
    /// mount points), lower case, so a database file is matched to its volume by path prefix; the
    /// longest paths come first, so a file under a mount point matches it before the volume the
    /// mount point lies on.
    /// </summary>
    internal class VolumeMap : Dictionary<string, VolumeWithMountPoints>
    {
        public VolumeMap(IEnumerable<VolumeWithMountPoints> volumes)
        {
            var paths = from volume in volumes
                        from path in volume.MountPoints.Concat(new[] { volume.Name })
                        orderby path.Length descending
                        select new { Path = path.ToLower(), Volume = volume };
            foreach (var entry in paths)
            {
                this[entry.Path] = entry.Volume;
            }
        }
    }
}

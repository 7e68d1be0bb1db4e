namespace Melretro.SQLelements.Core.Services.Collectors
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    using Melretro.SQLelements.Core.Services.Collectors.WMI;

    using TracerX;

    /// <summary>
    /// Collects Windows mount point information through the WMI Win32_MountPoint class.
    /// </summary>
    internal class WMIMountPointCollector : BaseWMIEnumCollector
    {
        /// <summary>
        /// Gets a list of mount points.
        /// </summary>
        public ReadOnlyCollection<WMIMountPoint> MountPoints
        {
            get
            {
                // A new copy of the values is built on each call.
                if (_mountPoints == null) return null;
                if (_mountPoints.Values == null) return null;
                return new ReadOnlyCollection<WMIMountPoint>(_mountPoints.Values.ToList());
            }
        }

        /// <summary>
        /// Gets the WMIMountPoint for the specified directory.  Returns null
        /// if not found.
        /// </summary>
        /// <param name="directory">The directory.</param>
        /// <returns>the WMI mount point</returns>
        public WMIMountPoint GetMountPoint(string directory)
        {
            WMIMountPoint mp = null;
            // Keys are stored in lower case, so directory lookups ignore case. ToLower uses the
            // current culture.
            string key = directory.ToLower();
            // A directory can be stored with or without a trailing backslash. When the exact key
            // misses, the other form is tried. For example, "d:\mnt\" falls back to "d:\mnt".
            if (!_mountPoints.TryGetValue(key, out mp))
            {
                // Try the other key (the one with the possibly different trailing '\'.
                if (key.EndsWith("\\"))
                {
                    // TrimEnd removes every trailing backslash, not just one.
                    _mountPoints.TryGetValue(key.TrimEnd(new[] { '\\' }), out mp);
                }
                else
                {
                    _mountPoints.TryGetValue(key + "\\", out mp);
                }
            }

            // If neither form of the key matches, this returns null.
            return mp;
        }

        private Dictionary<string, WMIMountPoint> _mountPoints = new Dictionary<string, WMIMountPoint>();

        private static Logger _logX = Logger.GetLogger("WMIMountPointCollector");

        /// <summary>
        /// Initializes a new instance of the <see cref="WMIMountPointCollector"/> class.
        /// </summary>
        /// <param name="ver">The SQL Server version.</param>
        /// <param name="state">The initial collector state.</param>
        public WMIMountPointCollector(Melretro.SQLelements.Common.SqlServer.SqlServerVersion ver, CollectorState state) :
            base(ver, "Win32_MountPoint", WMIMountPoint.GetPropNames(), state)
        {
            // Retrying after an error is turned off for this collector.
            this.RetryOnError = false;
        }

        /// <summary>
        /// Override the AddSnapshot function to add WMIMountPoint objects to our collection.
        /// </summary>
        /// <param name="wmiObjects">The list of WMIObjectProperties discovered.</param>
        protected override void AddSnapshot(List<WMIObjectProperties> wmiObjects)
        {
            try
            {
                WMIMountPoint mp;
                foreach (WMIObjectProperties wmiObj in wmiObjects)
                {
                    mp = new WMIMountPoint(wmiObj);
                    // Mount points with a blank directory cannot be keyed, so they are skipped and
                    // logged.
                    if (!string.IsNullOrEmpty(mp.Directory))
                    {
                        var key = mp.Directory.ToLower();
                        // When two directories have the same lower-case key, the later one
                        // replaces the earlier one.
                        if (_mountPoints.ContainsKey(key))
                        {
                            _mountPoints.Remove(key);
                        }

                        _mountPoints.Add(key, mp);
                    }
                    else
                    {
                        _logX.Info("WMIMountPoint object returned a mount point with blank name");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop. Mount points added before it stay in the
                // dictionary, and the base AddSnapshot still runs.
                _logX.Error(ex);
            }

            // The base class receives all objects, including any that were skipped above.
            base.AddSnapshot(wmiObjects);
        }
    }
}

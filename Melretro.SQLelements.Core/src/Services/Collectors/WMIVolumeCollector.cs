/*
 * Collects Win32_Volume WMI results through BaseWMIEnumCollector and keeps the accepted ones in a
 * dictionary keyed by lowercased volume name. AddSnapshot filters and stores each snapshot before
 * handing the raw list to the base class. GetVolume looks a volume up by name, with or without a
 * trailing backslash.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core.Enums;
using Melretro.SQLelements.Core.Services.Collectors.WMI;
using Melretro.SQLelements.Repository;

namespace Melretro.SQLelements.Core.Services.Collectors
{
    internal class WMIVolumeCollector : BaseWMIEnumCollector
    {
        private static TracerX.Logger _logX = TracerX.Logger.GetLogger("WMIVolumeCollector");
        
        private Dictionary<string, WMIVolume> _volumes = new Dictionary<string, WMIVolume>();

        public ReadOnlyCollection<WMIVolume> Volumes
        {
            get
            {
                if (this._volumes == null)
                    return null;
                if (this._volumes.Values == null)
                    return null;
                return new ReadOnlyCollection<WMIVolume>(_volumes.Values.ToList());
            }
        }

        /// <summary>
        /// Lookup ignores case because the keys are lowercased. If the exact name misses, the other
        /// backslash form is tried: "C:" also tries "c:\", and "D:\Data\" also tries "d:\data",
        /// since TrimEnd removes every trailing backslash. Returns null when neither form is
        /// stored.
        /// </summary>
        public WMIVolume GetVolume(string name)
        {
            WMIVolume vol = null;
            string n = name.ToLower();
            if (!this._volumes.TryGetValue(n, out vol))
            {
                if (n.EndsWith("\\"))
                {
                    this._volumes.TryGetValue(n.TrimEnd('\\'), out vol);
                }
                else
                {
                    this._volumes.TryGetValue(n + "\\", out vol);
                }
            }
            return vol;
        }

        public WMIVolumeCollector(SqlServerVersion ver, CollectorState state)
            : base(ver, "Win32_Volume", WMIVolume.GetPropNames(), state)
        {
            RetryOnError = false;
        }

        protected override void AddSnapshot(List<WMIObjectProperties> wmiObjects)
        {
            try
            {
                WMIVolume wmiVolume;
                string key;
                foreach (WMIObjectProperties props in wmiObjects)
                {
                    wmiVolume = new WMIVolume(props);

                    // A volume with a blank name is only logged. A volume with DriveType 5, or
                    // whose Name equals its DeviceID ignoring case, is skipped with no log entry.
                    if (!string.IsNullOrEmpty(wmiVolume.Name))
                    {
                        if (wmiVolume.DriveType != 5 &&
                            string.Compare(wmiVolume.DeviceID, wmiVolume.Name, true) != 0)
                        {
                            // A later snapshot replaces the entry with the same lowercased name;
                            // earlier entries that do not appear again stay.
                            key = wmiVolume.Name.ToLower();
                            if (this._volumes.ContainsKey(key))
                                this._volumes.Remove(key);
                            this._volumes.Add(key, wmiVolume);
                        }
                    }
                    else
                    {
                         _logX.Info("WMIVolume object returned volume with blank name");
                    }
                }
            }
            catch (Exception ex)
            {
                _logX.Error(ex);
            }
            base.AddSnapshot(wmiObjects);
        }

    }
}

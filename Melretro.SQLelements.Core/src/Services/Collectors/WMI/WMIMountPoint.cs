/*
 * Turns one mount-point WMI result into plain Volume and Directory strings by stripping the
 * object-path wrapper and the escaped backslashes at each reference's start and end.
 */
using System;
using System.Text;

namespace Melretro.SQLelements.Core.Services.Collectors.WMI
{
    internal class WMIMountPoint
    {
        private const string Win32_Directory = "Win32_Directory.Name=\"";
        private const string Win32_Volume = "Win32_Volume.DeviceID=\"";
        private const string MointPointEscapePrefix = "\\\\\\\\?\\\\";
        private const string MointPointPrefix = "\\\\?\\";
        private const string MointPointEscapeSufix = "\\\\";

        public string Volume { get; private set; }
        public string Directory { get; private set; }

        private WMIMountPoint() { }

        public WMIMountPoint(WMIObjectProperties props)
        {
            Volume = RemovePrefix(props.GetString("Volume"), Win32_Volume);
            Directory = RemovePrefix(props.GetString("Directory"), Win32_Directory);

            
        }

        /// <summary>
        /// Strips prefix and the final character, which is the closing quote. It then replaces a
        /// leading \\\\?\\ with \\?\ and removes one backslash from a trailing doubled pair. For
        /// example, Win32_Volume.DeviceID="\\\\?\\Volume{id}\\" gives \\\\?\\Volume{id}\\, then
        /// \\?\Volume{id}\\, then \\?\Volume{id}\. Null or empty input is returned unchanged.
        /// </summary>
        private string RemovePrefix(string s, string prefix)
        {
            if (string.IsNullOrEmpty(s))
                return s;

            if (s.StartsWith(prefix))
                s = s.Substring(prefix.Length, s.Length - (prefix.Length + 1));

            if (s.StartsWith(MointPointEscapePrefix))
                s = MointPointPrefix + s.Substring(MointPointEscapePrefix.Length, s.Length - MointPointEscapePrefix.Length);

            if (s.EndsWith(MointPointEscapeSufix))
                s = s.Substring(0, s.Length - 1);

            return s;
        }

        internal static string[] GetPropNames()
        {
            return new string[] { "Volume", "Directory" };

        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Core.Enums;

namespace Melretro.SQLelements.Core.Services.Collectors.WMI
{
    /// <summary>
    /// The properties of one WMI object as a collector read them: text values by property name
    /// and, for raw performance classes, counters by property name. Names compare ignoring case;
    /// a property read again replaces the earlier value.
    /// </summary>
    internal class WMIObjectProperties
    {
        private readonly Dictionary<string, string> _props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, WMIPerfCounter> _counters = new Dictionary<string, WMIPerfCounter>(StringComparer.OrdinalIgnoreCase);

        public void AddProp(string name, string value)
        {
            _props[name] = value;
        }

        public void AddCounter(string name, WMIPerfCounter counter)
        {
            _counters[name] = counter;
        }

        /// <summary>The property's text; empty when it was not read.</summary>
        public string GetString(string name)
        {
            string value;
            return _props.TryGetValue(name, out value) && value != null ? value : string.Empty;
        }

        public short GetInt16(string name)
        {
            return (short)GetNumber(name);
        }

        public int GetInt32(string name)
        {
            return (int)GetNumber(name);
        }

        public long GetInt64(string name)
        {
            return (long)GetNumber(name);
        }

        public uint GetUInt32(string name)
        {
            return (uint)GetNumber(name);
        }

        /// <summary>"True" or "1" (any case) is true; a property that was not read gives the default.</summary>
        public bool GetBool(string name, bool defaultValue = false)
        {
            string value = GetString(name).Trim();
            if (value.Length == 0)
            {
                return defaultValue;
            }
            return value == "1" || value.Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The counter of the metric's property (the metric's description names it), marked with
        /// the metric; a counter that was not read is an empty one, so callers never get null.
        /// </summary>
        public WMIPerfCounter GetWMICounter(PerformanceMetric metric)
        {
            WMIPerfCounter counter;
            if (!_counters.TryGetValue(metric.GetDescription(), out counter))
            {
                counter = new WMIPerfCounter();
            }
            counter.SetMetric(metric);
            return counter;
        }

        /// <summary>The property as a number; 0 when it was not read or is not a number.</summary>
        private decimal GetNumber(string name)
        {
            decimal value;
            return decimal.TryParse(GetString(name).Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out value) ? value : 0;
        }
    }
}

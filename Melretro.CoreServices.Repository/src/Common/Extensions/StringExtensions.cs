using System;

namespace Melretro.CoreServices.Common.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Reads a query value as a flag: "true" in any case or "1" give true; null, empty and
        /// anything else give false.
        /// </summary>
        public static bool ToBool(this string value)
        {
            bool result;
            if (bool.TryParse(value, out result))
            {
                return result;
            }
            return value != null && value.Trim() == "1";
        }
    }
}

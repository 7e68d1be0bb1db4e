using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using TracerX;

namespace Melretro.SQLelements.Common.Diagnostics
{
    /// <summary>
    /// Logs the public properties of an object, one "Name = value" line each.
    /// </summary>
    public static class ObjectLogger
    {
        /// <summary>
        /// Selects the properties a settings class declares as application or user settings.
        /// </summary>
        public static bool SelectApplicationAndUserScopedProperties(PropertyInfo property)
        {
            return property.IsDefined(typeof(ApplicationScopedSettingAttribute), true) ||
                   property.IsDefined(typeof(UserScopedSettingAttribute), true);
        }

        /// <summary>
        /// Logs every public property of obj at info level, down to depth levels.
        /// </summary>
        public static void Dump(Logger log, object obj, int depth)
        {
            Dump(log, obj, depth, null, null);
        }

        /// <summary>
        /// Logs the selected properties of obj at info level. Values of properties named in
        /// excluded are not read. With depth above 1 the properties of non-primitive values are
        /// logged too, indented, down to that many levels.
        /// </summary>
        public static void Dump(Logger log, object obj, int depth, Func<PropertyInfo, bool> select, IEnumerable<string> excluded)
        {
            Dump(log, obj, depth, select, new HashSet<string>(excluded ?? Enumerable.Empty<string>()), obj == null ? "<null>" : obj.GetType().Name);
        }

        private static void Dump(Logger log, object obj, int depth, Func<PropertyInfo, bool> select, HashSet<string> excluded, string prefix)
        {
            if (obj == null || depth < 1)
            {
                return;
            }
            foreach (PropertyInfo property in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetIndexParameters().Length > 0 || (select != null && !select(property)) || excluded.Contains(property.Name))
                {
                    continue;
                }
                object value;
                try
                {
                    value = property.GetValue(obj, null);
                }
                catch (Exception ex)
                {
                    value = "(" + ex.GetBaseException().Message + ")";
                }
                log.InfoFormat("{0}.{1} = {2}", prefix, property.Name, value ?? "<null>");
                if (value != null && !(value is string) && !value.GetType().IsPrimitive && !value.GetType().IsEnum)
                {
                    Dump(log, value, depth - 1, null, excluded, prefix + "." + property.Name);
                }
            }
        }
    }
}

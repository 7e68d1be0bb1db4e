using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlTypes;
using System.Linq;
using System.Management;
using Melretro.SQLelements.Common.Helpers;

namespace Melretro.SQLelements.Common.Extensions
{
    public static class StringExtensions
    {
        /// <summary>True for null, empty or white space only.</summary>
        public static bool IsBlank(this string value)
        {
            return String.IsNullOrWhiteSpace(value);
        }

        /// <summary>True when both are equal ignoring case (or both null).</summary>
        public static bool IsEqualTo(this string value, string other)
        {
            return String.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class ObjectExtensions
    {
        public static bool IsNull<T>(this T value) where T : class
        {
            return value == null;
        }
    }

    public static class CollectionExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items)
        {
            return items == null || !items.Any();
        }

        /// <summary>The items' text joined with the delimiter, e.g. "1,2,3".</summary>
        public static string ToDelimitedString<T>(this IEnumerable<T> items, string delimiter)
        {
            return items == null ? String.Empty : String.Join(delimiter, items);
        }

        /// <summary>True when the index is a position in the list, e.g. args.IsValidIndex(0) for a first argument.</summary>
        public static bool IsValidIndex<T>(this IList<T> items, int index)
        {
            return items != null && index >= 0 && index < items.Count;
        }

        /// <summary>The position of the first item equal to value, or -1.</summary>
        public static int IndexOf<T>(this T[] items, T value)
        {
            return Array.IndexOf(items, value);
        }

    }

    public static class BooleanExtensions
    {
        /// <summary>True only for a value that is set and true.</summary>
        public static bool IsTrue(this bool? value)
        {
            return value == true;
        }
    }

    public static class EnumExtensions
    {
        /// <summary>The value's [Description], or its name when it has none.</summary>
        public static string GetDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var description = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return description == null ? value.ToString() : description.Description;
        }
    }

    public static class ExceptionExtensions
    {
        public static string GetFullException(this Exception exception)
        {
            return ExceptionHelper.GetFullException(exception);
        }
    }

    public static class DateTimeExtensions
    {
        /// <summary>
        /// True for a date that was set: one SQL Server's datetime can hold, later than its minimum
        /// (a NULL column reads as DateTime.MinValue).
        /// </summary>
        public static bool IsValid(this DateTime value)
        {
            return value > SqlDateTime.MinValue.Value;
        }

        /// <summary>The date as a procedure parameter's value: NULL when it is not a valid date.</summary>
        public static object ToStoredProcedure(this DateTime value)
        {
            return value.IsValid() ? (object)value : DBNull.Value;
        }
    }

    public static class ManagementExtensions
    {
        /// <summary>
        /// Runs the searcher's query, hands each object to the action (which may be null) and
        /// disposes it; returns how many objects there were.
        /// </summary>
        public static int ForEachAndDispose(this ManagementObjectSearcher searcher, Action<ManagementObject> action = null)
        {
            int count = 0;
            using (ManagementObjectCollection objects = searcher.Get())
            {
                foreach (ManagementObject mo in objects)
                {
                    using (mo)
                    {
                        count++;
                        if (action != null)
                        {
                            action(mo);
                        }
                    }
                }
            }
            return count;
        }
    }

    /// <summary>
    /// Integer helpers; the repository code imports it by name.
    /// </summary>
    public static class IntUtils
    {
    }
}

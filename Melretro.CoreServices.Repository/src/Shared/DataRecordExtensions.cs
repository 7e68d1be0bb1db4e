using System;
using System.Data;
using System.Globalization;

namespace Melretro.SQLelements.Common.Extensions
{
    public static class DataRecordExtensions
    {
        public static T ReadColumn<T>(this IDataRecord record, string name)
        {
            return record.ReadColumn<T>(record.GetOrdinal(name));
        }

        public static bool IsDBNull(this IDataRecord record, string name)
        {
            return record.IsDBNull(record.GetOrdinal(name));
        }

        public static T ReadColumn<T>(this DataRow row, string name)
        {
            return ConvertColumn<T>(row[name]);
        }

        public static T ReadColumn<T>(this DataRow row, int ordinal)
        {
            return ConvertColumn<T>(row[ordinal]);
        }

        /// <summary>
        /// Reads a column as T: NULL gives default(T), and a value of another type is converted,
        /// so a bigint column can be read as ulong or an int column as an enum.
        /// </summary>
        public static T ReadColumn<T>(this IDataRecord record, int ordinal)
        {
            return ConvertColumn<T>(record.GetValue(ordinal));
        }

        private static T ConvertColumn<T>(object value)
        {
            if (value == null || value is DBNull)
            {
                return default(T);
            }

            if (value is T)
            {
                return (T)value;
            }

            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)(type.IsEnum ? Enum.ToObject(type, value) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
        }
    }
}

/*
 * Runs a query whose rows are name/value pairs and keeps them in a string dictionary.
 * CommandComplete loads the reader into a DataTable, and AddSnapshot copies column 0 as the name
 * and column 1 as the value. The indexer, ReadBool and ReadValue read the pairs back with lenient
 * conversion.
 */
using Melretro.SQLelements.Common.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Melretro.SQLelements.Core.Services.Collectors
{
    abstract class BaseNamedValuesCollector : BaseSqlCollector
    {
        Dictionary<string, string> _namedValues = new Dictionary<string, string>();

        public string this[string name]
        {
            get
            {
                string result = null;

                if (_namedValues.TryGetValue(name, out result))
                {
                    return result;
                }

                return string.Empty;
            }
        }

        public bool ReadBool(string name)
        {
            var v = this[name];
            if (!string.IsNullOrEmpty(v))
            {
                // Comparisons ignore case, so "TRUE" and "True" both give true. Any other text
                // goes through Convert.ToBoolean, and unparsable or missing values give false.
                if (String.Compare(v, "true", true) == 0)
                    return true;
                if (String.Compare(v, "false", true) == 0)
                    return false;
                if (String.Compare(v, "1", true) == 0)
                    return true;
                if (String.Compare(v, "0", true) == 0)
                    return false;

                try
                {
                    return Convert.ToBoolean(v);
                }
                catch (Exception)
                {

                }

            }

            return false;
        }

        public T ReadValue<T>(string name) where T : IConvertible
        {
            try
            {
                if (this == null || string.IsNullOrEmpty(this[name]))
                    return default(T);

                // For int, "42" gives 42. For "abc", ChangeType fails, the fallback cast fails
                // too, and the default 0 is returned. The fallback cast works when T is string.
                return (T)Convert.ChangeType(this[name], typeof(T));
            }
            catch
            {
                try
                {
                    return (T)(object)this[name];
                }
                catch (Exception)
                {
                    return default(T);
                }
            }
        }

        public BaseNamedValuesCollector(string cmdText, CollectorState state) : base(cmdText, state) { }

        protected override void CommandComplete(SqlDataReader rd, long ellapsed)
        {
            using (var dt = new DataTable())
            {
                try
                {
                    dt.Load(rd);

                }
                catch (Exception dtEx)
                {
                    // A load failure is logged but not recorded as an exception, and AddSnapshot
                    // still runs on the table as loaded.
                    HandleError("BaseNamedValuesCollector.CommandComplete", dtEx);
                }

                AddSnapshot(dt);
            }
        }

        protected virtual void AddSnapshot(DataTable dt)
        {
            foreach (DataRow row in dt.Rows)
            {
                try
                {
                    // A later row with the same name overwrites the earlier value. The dictionary
                    // is never cleared, so names from earlier runs persist, and rows that fail to
                    // read are skipped.
                    _namedValues[row.ReadColumn<string>(0)] = row.ReadColumn<string>(1);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}

/*
 * A sparse array over a sorted dictionary: only written indices are stored, any index (negative
 * included) can be set, and reading an unset or removed index returns the default value given at
 * construction rather than throwing.
 */
using System.Collections;
using System.Collections.Generic;

namespace Melretro.SQLelements.Common.Helpers
{
    public sealed class SmartArray<T> : IEnumerable<T>
    {
        private readonly SortedDictionary<int, T> list;
        private readonly T defaultValue;

        public SmartArray()
            : this(default(T))
        {
        }

        public SmartArray(T defaultValue)
        {
            list = new SortedDictionary<int, T>();
            this.defaultValue = defaultValue;
        }

        public T this[int index]
        {
            set
            {
                list[index] = value;
            }

            get
            {
                T value;
                return !list.TryGetValue(index, out value) ? defaultValue : value;
            }
        }

        public void Remove(int index)
        {
            list.Remove(index);
        }

        /// <summary>
        /// Yields only stored values, in ascending index order; gaps do not produce default values.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return list.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return list.Values.GetEnumerator();
        }
    }
}

/*
 * Converts a sequence item by item into a new list that keeps the input order.
 */
using System;
using System.Collections.Generic;

namespace Melretro.CoreServices.Common.Utility
{
    public static class ListHelper
    {
        /// <summary>
        /// Returns the converted items in their order.
        /// </summary>
        public static List<TOutput> Map<TInput, TOutput>(IEnumerable<TInput> items, Converter<TInput, TOutput> converter)
        {
            List<TOutput> result = new List<TOutput>();
            foreach (TInput item in items)
            {
                // The converter runs once per item; if it throws, the loop stops and no list is
                // returned. Empty input gives an empty list.
                result.Add(converter(item));
            }
            return result;
        }
    }
}

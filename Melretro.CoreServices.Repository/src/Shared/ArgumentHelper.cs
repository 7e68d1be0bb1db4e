using System;

namespace Melretro.SQLelements.Common.Helpers
{
    /// <summary>
    /// Argument checks that throw the matching ArgumentException, and small value helpers.
    /// </summary>
    public static class ArgumentHelper
    {
        public static void AssertNotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        public static void AssertNotNullOrEmpty(string value, string name)
        {
            AssertNotNull(value, name);
            if (value.Length == 0)
            {
                throw new ArgumentException("The value must not be empty.", name);
            }
        }

        public static void AssertNotOutOfRange(int value, int minimum, int maximum, string name)
        {
            if (value < minimum || value > maximum)
            {
                throw new ArgumentOutOfRangeException(name, value, String.Format("The value must be between {0} and {1}.", minimum, maximum));
            }
        }

        /// <summary>
        /// Returns the value moved into the range from minimum to maximum.
        /// </summary>
        public static int GetWithinRange(int value, int minimum, int maximum)
        {
            return Math.Max(minimum, Math.Min(maximum, value));
        }

        /// <summary>
        /// Combines the hash codes of the values; a null value counts as zero.
        /// </summary>
        public static int GetHashCode(params object[] values)
        {
            unchecked
            {
                int hash = 17;
                foreach (object value in values)
                {
                    hash = hash * 31 + (value != null ? value.GetHashCode() : 0);
                }
                return hash;
            }
        }
    }
}

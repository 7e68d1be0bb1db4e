/*
 * Small static helpers for the repository code: a formatter that flattens an exception chain into
 * one log string, unit conversions for SQL Server page counts and byte counts, and a loader that
 * reads an embedded assembly resource as text.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;

#pragma warning disable 1591

namespace Melretro.SQLelements.Common.Helpers
{
    public static class ExceptionHelper
    {
        /// <summary>
        /// The exception's type and message followed by those of each inner exception, then the
        /// outer stack, for logs that must say what failed underneath.
        /// </summary>
        public static string GetFullException(Exception exception)
        {
            if (exception == null)
            {
                return String.Empty;
            }

            var text = new System.Text.StringBuilder();
            for (Exception e = exception; e != null; e = e.InnerException)
            {
                text.AppendFormat("{0}: {1}", e.GetType().FullName, e.Message).AppendLine();
            }
            // Only the outermost exception's stack trace is appended; inner exceptions contribute
            // just their type and message.
            return text.Append(exception.StackTrace).ToString();
        }
    }

    internal static class MathHelper
    {
        public static double PageCountToMB(long count)
        {
            // Pages are taken as 8 KB each, and the result is not rounded: 256 pages give 2048 KB,
            // then 2.0 MB.
            long completeKBs = count * 8;
            return (double)completeKBs / 1024;
        }

        public static double BytesToMB(long count)
        {
            // Rounds to two decimals, so 1572864 bytes give 1.5 and 1000 bytes give 0.0.
            return Math.Round(count / 1048576.0, 2);
        }

        public static long PageCountToBytes(long count)
        {
            long completeKBs = count * 8;
            return completeKBs * 1024;
        }
    }

    internal static class ResourceHelper
    {
        [SuppressMessage("Microsoft.Usage", "CA2202:DoNotDisposeObjectsMultipleTimes")]
        public static string GetEmbeddedResource(Assembly assembly, string resourceName)
        {
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                // A missing resource throws here, outside the try, so its ApplicationException is
                // not wrapped by the catch below.
                if (stream == null)
                {
                    throw new ApplicationException("The embedded resource was not found: " + resourceName);
                }

                try
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Unable to read embedded resource " + resourceName, ex);
                }
            }
        }
    }

}

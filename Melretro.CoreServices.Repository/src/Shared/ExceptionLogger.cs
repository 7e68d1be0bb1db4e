using System;
using TracerX;

namespace Melretro.SQLelements.Common
{
    /// <summary>
    /// Writes an exception, with its inner exceptions and stack, to the log at error level.
    /// </summary>
    public static class ExceptionLogger
    {
        private static readonly Logger logX = Logger.GetLogger("ExceptionLogger");

        public static void Log(string message, Exception exception)
        {
            Log(logX, message, exception);
        }

        public static void Log(Logger log, string message, Exception exception)
        {
            log.Error(message, Environment.NewLine, exception);
        }
    }
}

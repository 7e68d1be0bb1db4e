using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using TracerX;

namespace Melretro.SQLelements.Common.Diagnostics
{
    /// <summary>
    /// Writes a dump of the failing process beside the log file (Windows' dbghelp.dll).
    /// </summary>
    public static class MiniDump
    {
        // MiniDumpWithDataSegs | MiniDumpWithHandleData | MiniDumpWithThreadInfo
        private const int DumpType = 0x0001 | 0x0004 | 0x1000;

        [DllImport("dbghelp.dll", SetLastError = true)]
        private static extern bool MiniDumpWriteDump(IntPtr hProcess, int processId, SafeHandle hFile, int dumpType, IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);

        /// <summary>
        /// Logs the fatal error and writes "{appName}_{time}.dmp" to the log folder. A dump that
        /// cannot be written is reported in the log; nothing is thrown.
        /// </summary>
        public static void FatalCrashDump(Logger log, string appName, object exceptionObject)
        {
            log.Fatal("A fatal error occurred in ", appName, ". Diagnostic information follows.\n", exceptionObject);
            try
            {
                string file = Path.Combine(Logger.FileLogging.Directory, string.Format("{0}_{1:yyyyMMdd_HHmmss}.dmp", appName, DateTime.Now));
                using (Process process = Process.GetCurrentProcess())
                using (FileStream stream = new FileStream(file, FileMode.Create, FileAccess.Write))
                {
                    if (!MiniDumpWriteDump(process.Handle, process.Id, stream.SafeFileHandle, DumpType, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero))
                    {
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                log.Fatal("Crash dump written to ", file);
            }
            catch (Exception ex)
            {
                log.Error("Crash dump could not be written: ", ex);
            }
        }
    }
}

#region UsingDirectives

using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Reflection;
using System.Threading.Tasks;
using TracerX;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.Diagnostics;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Core.Repository;

#endregion

namespace Melretro.SQLelements.Service
{
    internal static class Program
    {

        private static readonly Logger Log;

        private static bool _logFileOpened;

        private static WindowsService _service = null;

        /// <summary>
        /// Logging is opened before anything else so the service constructor and Main can log; if
        /// it fails, Log stays null.
        /// </summary>
        static Program()
        {
            Log = null;
            _logFileOpened = InitLogging();
            _service = new WindowsService();
            if (_logFileOpened)
            {
                Log = Logger.GetLogger("Melretro.SQLelements.Service.Program");
            }
        }
        
        [MTAThread]
        internal static void Main(string[] args)
        {
            // Log is null when the log file did not open, so Main reports through the Windows
            // event log and exits before touching Log.
            if (!_logFileOpened)
            {
                LogInitFailed();
                return;
            }

            using var x = Log.InfoCall("Main");
           
            try
            {
                // Register License4Net assembly resolver.
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

                //catch unhandled exceptions and log
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                // Unobserved task faults are logged too, and a crash dump is written if the fault
                // is still unobserved.
                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
                ServiceBase[] servicesToRun = new ServiceBase[] { _service };
                bool consoleApp = false;

                // The first argument picks the mode; other arguments, such as host:value, are left
                // for WindowsService.Startup to read.
                if (args.IsValidIndex(0))
                {
                    string actionArg = args[0];
                    if (!string.IsNullOrEmpty(actionArg))
                    {
                        switch (actionArg.ToUpper())
                        {
                            //run from command line
                            case "CONSOLE":
                            case "-CONSOLE":
                                // Console mode only takes effect in an interactive session;
                                // otherwise the process falls through to running as a service.
                                consoleApp = Environment.UserInteractive;
                                break;
                            case "EXPORTUPGRADESCRIPT":
                            case "-EXPORTUPGRADESCRIPT":
                                    // Exporting needs the target file name as the second argument;
                                    // the process exits after the export without starting the
                                    // service.
                                    if (!args.IsValidIndex(1))
                                    {
                                        throw new ApplicationException("A file name is required for exporting the upgrade script.");
                                    }
                                    RepositoryManager.ExportUpgradeScript(args[1]);
                                    return;
                        }
                    }
                }

                if (consoleApp)
                {
                    Logger LogX = Logger.GetLogger("Root");
                    // Console runs echo trace output down to Trace3 on the console window.
                    LogX.ConsoleTraceLevel = TracerX.TraceLevel.Trace3;
                    _service.RunFromConsole();
                }
                else //run as service
                {
                    ServiceBase.Run(servicesToRun);
                }
            }
            catch (Exception ex)
            {
                //if console win, output error message on ths window for the user to see
                if (Environment.UserInteractive)
                {
                    Console.WriteLine(ex.Message);
                }

                ExceptionLogger.Log(Log, "Failed to start service!", ex);
            }
        }

        /// <summary>
        /// Handles the AssemblyResolve event of the CurrentDomain control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="args">The <see cref="System.ResolveEventArgs"/> instance containing the event data.</param>
        /// <returns>
        /// 	<see cref="T:System.Reflection.Assembly"/>.
        /// </returns>
        /// <exception cref="T:System.Security.SecurityException">
        /// The caller does not have the required permission to load the assembly.
        ///   </exception><exception cref="T:System.ArgumentNullException">The assemblyString parameter is null.</exception><exception cref="T:System.IO.FileNotFoundException">If the assembly cannot be found.</exception><exception cref="T:System.ArgumentException">The assemblyString parameter is an empty string.</exception><exception cref="T:System.IO.FileLoadException">If the assembly was found but could not be loaded.</exception><exception cref="T:System.BadImageFormatException">If assemblyString is not a valid assembly.-or-Version 2.0 or later of the common language runtime is currently loaded and assemblyString was compiled with a later version.-or-assemblyFile is marked with the <see cref="F:System.Reflection.PEFileKinds.Dll"/> or <see cref="F:System.Reflection.PEFileKinds.WindowApplication"/> flag.-or-assemblyFile is a DLL that was not designed to be run as a process and is marked with the <see cref="F:System.Reflection.PEFileKinds.ConsoleApplication"/> flag. </exception>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // The path is relative to the current directory, so the assembly loads only when the
            // process starts from a matching location.
            string relativePath = @"..\..\..\..\ThirdParty\BBSLicense";

            string[] parts = args.Name.Split(',');
            // Only License4Net is resolved here; returning null lets any other failed load fail as
            // usual.
            if (!parts[0].Equals("License4Net", StringComparison.InvariantCultureIgnoreCase))
            {
                return null;
            }

            // Pointer size picks the native build that matches the process, 8 bytes meaning a
            // 64-bit process.
            if (IntPtr.Size == 8) //is 64bit
            {
                relativePath += @"\x64\License4Net.dll";
            }
            else //is 32bit
            {
                relativePath += @"\x86\License4Net.dll";
            }

            return Assembly.LoadFrom(relativePath);
        }

        private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            using var x = Log.ErrorCall("TaskScheduler_UnobservedTaskException");
            
            var exp = e.Exception;
            if (exp != null)
            {
                ExceptionLogger.Log(Log, "UnobservedTaskException:", exp);
            }
            
            if (!e.Observed)
            {
                MiniDump.FatalCrashDump(Log, "Melretro SQL Elements", e.Exception);
            }
            else
            {
                Log.ErrorFormat("A task exception occured in {0}.  Diagnostic information follows.\n{1}", "Melretro SQL Elements", e.Exception);
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            using var x= Log.ErrorCall("CurrentDomain_UnhandledException");
            var exp = e.ExceptionObject as Exception;
            if (exp != null)
            {
                ExceptionLogger.Log(Log, "UnhandledException:", exp);
            }

            // A crash dump is written only when the runtime is about to end the process.
            if (e.IsTerminating)
            {
                MiniDump.FatalCrashDump(Log, "Melretro SQL Elements", e.ExceptionObject);
            }
            else
            {
                Log.ErrorFormat("An unhandled exception occured in {0}.  Diagnostic information follows.\n{1}", "Melretro SQL Elements", e.ExceptionObject);
            }
        }

        private static void LogInitFailed()
        {
            string source = "Melretro SQL Elements";
            string log = "Application";

            // Creating the event source needs administrative rights; it happens only when the
            // source is not registered yet.
            if (!EventLog.SourceExists(source))
            {
                EventLog.CreateEventSource(source, log);
            }
            EventLog.WriteEntry(source, "Failed to open application log file!", EventLogEntryType.Error);
        }

        private static bool InitLogging()
        {
            try
            {
                Thread.CurrentThread.Name = "Main";

                Logger.Xml.Configure();
                Logger.EventLogging.EventLog = new EventLog("Application", ".", "Melretro SQL Elements");
                Logger.EventLogging.FormatString = "{msg}";

                // Returns false if the binary log file fails to open; any exception during setup
                // also yields false, and Main then stops early.
                return Logger.DefaultBinaryFile.Open();
            }
            catch
            {
                return false;
            }
        }
    }
}

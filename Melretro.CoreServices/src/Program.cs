/*
 * Starts the program as a Windows service or, on request, as a console process, with at most one
 * running instance per machine. The static constructor opens the file log first, and Main gives up
 * at once if that failed, because every later step writes through Log. Main then takes a
 * machine-wide named mutex, installs the crash handlers, and copies the settings into Constants.
 * Next it applies any command-line overrides to Constants and runs a single CoreServices instance
 * until it stops. The mutex is released on the way out.
 */
namespace Melretro.CoreServices
{
    #region Using Directives

    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.ServiceProcess;
    using System.Threading;
    using System.Threading.Tasks;

    using Melretro.CoreServices.Common;
    using Melretro.CoreServices.Common.Diagnostics;

    using TracerX;

    #endregion

    public static class Program
    {
        #region Static Fields

        /// <summary>
        /// Stays null when the log file could not be opened. Main returns before any handler that
        /// uses it is installed, so no code here touches it while null.
        /// </summary>
        private static readonly Logger Log;

        private static readonly bool _logFileOpened;

        #endregion

        #region Constructors

        /// <summary>
        /// Runs before Main. InitLogging turns every failure into false, so this constructor does
        /// not throw because logging failed to start.
        /// </summary>
        static Program()
        {
            _logFileOpened = InitLogging();
            if (_logFileOpened)
            {
                Log = Logger.GetLogger("Melretro.CoreServices.Program");
            }
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        ///     The main entry point for the application.
        /// </summary>
        public static void Main(string[] args)
        {
            // Without a log file the only way to report is the Windows event log, so nothing else
            // starts.
            if (!_logFileOpened)
            {
                // Cannot write to mothballed file...
                LogInitFailed();
                return;
            }

            // Any exception from here on, including failure to create the mutex, is logged by the
            // catch below and ends Main normally.
            using (Log.InfoCall("Main"))
            {
                try
                {
                    // "using" doesn't play well with "out" parameters...
                    Mutex globalServicesInstance = null;

                    bool grantedInitialOwnership;
                    // Only one holder of the machine-wide mutex named "Global\EvbeRen" may pass. A later instance
                    // waits up to 30 seconds for the current holder to release it, then gives up.
                    // The mutex is held until this using block ends.
                    using (globalServicesInstance = new Mutex(true, @"Global\EvbeRen", out grantedInitialOwnership))
                    {
                        Log.Info("grantedInitialOwnership = ", grantedInitialOwnership);
                        bool ownsMutex = grantedInitialOwnership;
                        // When the mutex already existed, the constructor grants no ownership, so
                        // this instance must wait for the current holder.
                        if (!ownsMutex)
                        {
                            try
                            {
                                ownsMutex = globalServicesInstance.WaitOne(TimeSpan.FromSeconds(30));
                            }
                            catch (AbandonedMutexException)
                            {
                                // The previous holder exited without releasing; ownership passes to this thread.
                                ownsMutex = true;
                            }
                        }

                        // ownsMutex is false only when the 30 second wait timed out. This return
                        // comes before the try/finally below, so ReleaseMutex is never called on a
                        // mutex this thread does not own.
                        if (!ownsMutex)
                        {
                            Log.Error("Another instance of the Service is already running. Only one instance may be run at a time. Aborting service startup.");
                            return;
                        }

                        try
                        {
                            // These handlers use Log, which is known to be set by this point.
                            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                            // Runs on a separate task and is not awaited, so its output may
                            // interleave with the startup messages below.
                            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

                            // Log some interesting info at INFO level startup...
                            Task.Factory.StartNew(() => EnvironmentInfoLogger.Log());

                            // On a settings error, return still passes through the finally below,
                            // so the mutex is released.
                            if (!LoadProperties())
                            {
                                return;
                            }

                            // More than one hosted service is really not practical; each service will write to the
                            //  HTTP.SYS Reserved URLs node, so only one of the services will be able to open the 
                            //  reserved URL.

                            Log.Info("Init CoreServices()");

                            // The object is built before the overrides below change Constants, but
                            // it does not run until after they are applied.
                            ServiceBase[] servicesToRun = new ServiceBase[]
                                {
                                    new CoreServices()
                                };

                            // Have to process the command-line args before starting the service!
                            bool consoleMode = false;
                            // Settings were loaded above, so these overrides win over the config
                            // file values.
                            if (args != null)
                            {
                                Log.InfoFormat("Processing {0} command line arguments", args.Count());

                                foreach (string arg in args)
                                {
                                    // Each argument splits on ':' into a name and a value. For
                                    // example, "-host:db01" gives ["-host", "db01"], and ToUpper
                                    // turns the name into "-HOST", a match that ignores case. With
                                    // "host:a:b", only "a" is used. Unknown names fall through the
                                    // switch and are ignored.
                                    string[] linearg = arg.Split(':');
                                    switch (linearg[0].ToUpper())
                                    {
                                        case "CONSOLE":
                                        case "-CONSOLE":
                                            // The console flag takes effect only in an interactive
                                            // session. Under the service control manager it stays
                                            // false, so the process still runs as a service.
                                            consoleMode = Environment.UserInteractive;
                                            break;

                                        // Override Host settings
                                        case "HOST":
                                        case "-HOST":
                                        case "REPOSITORYHOST":
                                        case "-REPOSITORYHOST":
                                            // A bare name with no ':' value leaves the setting
                                            // unchanged.
                                            if (linearg.Count() > 1)
                                            {
                                                Constants.RepositoryHost = linearg[1];
                                                Log.InfoFormat("CLI override of RepositoryHost option: {0}", linearg[1]);
                                            }

                                            break;

                                        // Override Database settings
                                        case "DATABASE":
                                        case "-DATABASE":
                                        case "REPOSITORYDATABASE":
                                        case "-REPOSITORYDATABASE":
                                            if (linearg.Count() > 1)
                                            {
                                                Constants.RepositoryDatabase = linearg[1];
                                                Log.InfoFormat("CLI override of RepositoryDatabase option: {0}", linearg[1]);
                                            }

                                            break;
                                    }
                                }
                            }

                            if (consoleMode)
                            {
                                // Console runs show everything on screen, down to verbose traces.
                                TracerX.Logger.GetLogger("Root").ConsoleTraceLevel = TracerX.TraceLevel.Verbose;
                                ((CoreServices)servicesToRun[0]).RunFromConsole();
                            }
                            else
                            {
                                Log.Info("ServiceBase.Run(servicesToRun) request...");
                                // Blocks until the service control manager stops the service.
                                ServiceBase.Run(servicesToRun);
                                Log.Info("ServiceBase.Run(servicesToRun) exit.");
                            }
                        }
                        finally
                        {
                            // Reached only after ownership was confirmed, whether the service
                            // ended or startup returned early.
                            globalServicesInstance.ReleaseMutex();
                        }
                    }
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(Log, "Failed to start service!", ex);
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// ExceptionObject can be something other than an Exception. In that case only the dump or
        /// the formatted message below records it.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Grab a full stack trace if we can...
            using (Log.InfoCall("CurrentDomain_UnhandledException"))
            {
                var ex = e.ExceptionObject as Exception;
                if (ex != null)
                {
                    ExceptionLogger.Log(Log, "UnhandledException:", ex);
                }

                // When the runtime is about to end the process, a crash dump is taken. Otherwise
                // the error is only logged and the process continues.
                if (e.IsTerminating)
                {
                    // We've likely trashed our heap or some other fatal problem, so ...
                    MiniDump.FatalCrashDump(Log, "EvbeRen", e.ExceptionObject);
                }
                else
                {
                    Log.ErrorFormat(
                        "An unhandled exception occured in {0}.  Diagnostic information follows.\n{1}",
                        "EvbeRen",
                        e.ExceptionObject);
                }
            }
        }

        /// <summary>
        /// Raised when a faulted task's exception was never read.
        /// </summary>
        static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            using (Log.ErrorCall("TaskScheduler_UnobservedTaskException"))
            {
                var ex = e.Exception;
                if (ex != null)
                {
                    ExceptionLogger.Log(Log, "UnobservedTaskException:", ex);
                }

                // This handler never calls SetObserved, so Observed is true only if another
                // subscriber has already marked it. Otherwise a crash dump is written.
                if (!e.Observed)
                {
                    // We've likely trashed our heap or some other fatal problem, so ...
                    MiniDump.FatalCrashDump(Log, "EvbeRen", e.Exception);
                }
                else
                {
                    Log.ErrorFormat(
                        "A task exception occured in {0}.  Diagnostic information follows.\n{1}",
                        "EvbeRen",
                        e.Exception);
                }
            }
        }

        /// <summary>
        /// Used only when the file log failed to open, so it writes straight to the Application
        /// event log under the service's source name.
        /// </summary>
        private static void LogInitFailed()
        {
            // Write initialization to file failed message to the event log.
            const string appEventSourceName = "EvbeRen";
            const string appLogName = "Application";

            // Create an EventLog source if it doesn't exist?  Requires new-ish UAC security...
            // Can create this when the Service installer runs under more permissive installer context.
            if (!EventLog.SourceExists(appEventSourceName))
            {
                // Creating a source needs administrative rights, so this call can throw when the
                // source is absent and the process lacks them.
                EventLog.CreateEventSource(appEventSourceName, appLogName);
            }

            EventLog.WriteEntry(
                appEventSourceName, "Failed to open application log file!", EventLogEntryType.Error);
        }

        /// <summary>
        /// Returns true only when the file log opened. Any exception from configuration, the event
        /// log setup or opening the file gives false instead.
        /// </summary>
        private static bool InitLogging()
        {
            try
            {
                Thread.CurrentThread.Name = "Main";

                Logger.Xml.Configure();

                // Connect the proper/default event log...
                Logger.EventLogging.EventLog = new EventLog("Application", ".", "EvbeRen");

                // Avoid repeating log levels when writing events...
                Logger.EventLogging.FormatString = "{msg}";

                // Open the log file
                return Logger.FileLogging.Open();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the settings into the shared Constants fields used by the rest of the service. It
        /// returns false after logging if reading them throws, and Main then stops.
        /// </summary>
        private static bool LoadProperties()
        {
            using (Log.InfoCall("LoadProperties"))
            {
                try
                {
                    // Copy immutable runtime properties from App/User settings
                    Properties.Settings.Default.Reload();

                    // These copies are made before the command-line parsing in Main, which may
                    // replace the host and database values.
                    Constants.RepositoryDatabase = Properties.Settings.Default.RepositoryDatabase;
                    Constants.RepositoryHost = Properties.Settings.Default.RepositoryHost;
                    Constants.ServicePort = Properties.Settings.Default.ServicePort;
                    Constants.ServiceAdminPassword = Properties.Settings.Default.ServiceAdminPassword;
                    Constants.ServiceAdminAccount = Properties.Settings.Default.ServiceAdminAccount;

                    // Logs application- and user-scoped settings one level deep.
                    // ServiceAdminPassword is left out by name, so its value does not reach the
                    // log.
                    ObjectLogger.Dump(
                        Log,
                        Properties.Settings.Default,
                        1,
                        ObjectLogger.SelectApplicationAndUserScopedProperties,
                        new[] { "ServiceAdminPassword" });
                }

                catch (Exception ex)
                {
                    ExceptionLogger.Log(Log, "An error occurred reading the Service settings.", ex);
                    return false;
                }

                return true;
            }
        }

        #endregion
    }
}

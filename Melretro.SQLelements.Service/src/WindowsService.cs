/*
 * Runs the program as a Windows service or, through RunFromConsole, as a console process that
 * waits for Ctrl-C. OnStart returns at once and runs Startup on a background thread through
 * RetryAction, which repeats a bool-returning step every 30 seconds until it succeeds or the
 * stopping flag is set. Startup takes a global named mutex and loads settings into CoreSettings,
 * upgrading the settings file when its version differs from the assembly version. It then applies
 * host and database overrides from the command line, launches the web service, repository and
 * EvbeRen registration on their own retry threads, and starts the scheduler. OnStop sets the
 * stopping flags and stops the web service and the shared static scheduler, which Dispose also
 * releases.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

using TracerX;

using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.Diagnostics;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Core;
using Melretro.SQLelements.Core.CommonLayer;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Services;
using Melretro.SQLelements.Service.Web;

#endregion

namespace Melretro.SQLelements.Service
{
    /// <summary>
    /// Instance state is limited to the ctrlc and stopping flags and the component container, while
    /// the scheduler and mutex are static and shared across instances.
    /// </summary>
    public class WindowsService : ServiceBase
    {
        /// <summary>
        /// Only sets up the component container and service name, and no work begins until OnStart.
        /// </summary>
        public WindowsService()
        {
            InitializeComponent();
        }

        #region Logging

        /// <summary>
        /// Static so that the static LoadProperties and UpgradeApplicationSettings can log without
        /// an instance.
        /// </summary>
        private static readonly Logger _logX = Logger.GetLogger("WindowsService");

        #endregion

        #region Methods

        /// <summary>
        /// Follows the same start and stop path the service control manager would use:
        /// OnStart(null) spawns the startup thread, and this thread only polls the ctrlc flag every
        /// 100 ms before calling OnStop.
        /// </summary>
        internal void RunFromConsole()
        {
            OnStart(null);

            Console.WriteLine("\nService is running.  Press Ctrl-C to stop service.");

            // listen for Ctrl-C
            Console.CancelKeyPress += (sender, e) =>
                {
                    // Cancelling keeps the process from ending on Ctrl-C, so the loop below can
                    // exit and OnStop still runs.
                    e.Cancel = true;
                    ctrlc = true;
                };

            // waith for Ctrl-C
            while (!ctrlc)
            {
                Thread.Sleep(100);
            }

            Console.WriteLine("Ctrl-C pressed, stopping service...please wait.");

            OnStop();
        }

        /// <summary>
        /// Retries the specified action in a loop, with the specified interval between retries, until it returns successfully or the service stops.
        /// </summary>
        /// <param name="action">The action.</param>
        /// <param name="retrywait">The retrywait.</param>
        private void RetryAction(RetryActionDelegate action, long retrywait)
        {
            // The delegate's method name labels the log lines and stays empty when no name can be
            // read.
            string actionName = string.Empty;
            if ((null != action.Method) && (!string.IsNullOrEmpty(action.Method.Name)))
            {
                actionName = action.Method.Name;
            }
            using TracerX.CallEnder x = _logX.DebugCall(string.Format("RetryAction({0})", actionName));
           
            try
            {
                // The action runs once before any wait. A false result starts a wait of
                // retrywait/1000 whole seconds, so 30000 ms gives thirty one-second sleeps.
                while (!action())
                {
                    long retryseconds = retrywait / 1000;
                    _logX.ErrorFormat("{0} failed!  Waiting {1} seconds to retry...", actionName, retryseconds);

                    // Wait for that long.
                    int loopFinite;
                    // Sleeping in one-second steps lets a stop request end the wait within about a
                    // second instead of after the whole interval.
                    for (loopFinite = 0; loopFinite < retryseconds; ++loopFinite)
                    {
                        Thread.Sleep(1000);
                        if (stopping)
                        {
                            break;
                        }
                    }

                    // Once the service is stopping, the action is not run again, and RetryAction
                    // returns even though the action never succeeded.
                    if (stopping)
                    {
                        break;
                    }

                    _logX.ErrorFormat("Retry {0}...", actionName);
                }
            }
            catch (Exception ex)
            {
                // An exception from the action ends the retries for good, and because it is logged
                // and not rethrown, the background thread simply finishes.
                ExceptionLogger.Log(_logX, "Retry logic failed for " + actionName, ex);
            }
        }

        /// <summary>
        /// All startup work runs on a background thread so this returns to the service control
        /// manager at once, and Startup is retried every 30 seconds until it returns true.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            using TracerX.CallEnder x = _logX.InfoCall("OnStart");
            ThreadHelper.StartBackground("WindowsService.Startup()", () => RetryAction(this.Startup, 30000));
        }

        protected override void OnStop()
        {
            using TracerX.CallEnder x = _logX.InfoCall("OnStop");
            // Every RetryAction loop reads this flag and then stops waiting and retrying.
            stopping = true;
            // Sets the repository layer's own stopping flag as well.
            RepositoryManager.ServiceStopping = true;
            WebService.Stop();
            // The null-conditional call covers the case where Startup has not yet reached the
            // scheduler assignment.
            _scheduler?.Stop();
        }

        internal bool Startup()
        {
            using TracerX.CallEnder x = _logX.InfoCall("Startup");
            try
            {
                // Asks for initial ownership of a mutex in the Global namespace, which is visible
                // across sessions, so a second process on the machine gets grantedInitialOwnership
                // false.
                Mutex myMutex = new Mutex(true, @"Global\Melretro SQL Elements", out bool grantedInitialOwnership);
                // Kept in a static field so the mutex object stays referenced after Startup
                // returns.
                _instanceMutex = myMutex;
                _logX.Info("grantedInitialOwnership = ", grantedInitialOwnership);
               
                // Make sure there isn't already another instance of this service running.
                if (!grantedInitialOwnership)
                {
                    // Waits up to 30 seconds for the other holder to release the mutex; returning
                    // false here makes RetryAction run all of Startup again after its interval.
                    if (!myMutex.WaitOne(TimeSpan.FromSeconds(30)))
                    {
                        _logX.Error("Another instance of the Service is already running. Only one instance may be run at a time. Aborting service startup.");
                        return false;
                    }
                }

                // Environment details are logged on a separate thread so startup is not delayed by
                // them.
                ThreadHelper.StartBackground("EnvironmentInfoLogger.Log()", () => EnvironmentInfoLogger.Log());

                // A settings failure returns false, so RetryAction reruns the whole of Startup,
                // mutex step included, 30 seconds later.
                if (!LoadProperties())
                {
                    return false;
                }

                // Command Line Overrides
                string[] commandLineArgs = Environment.GetCommandLineArgs();
                // GetCommandLineArgs reads the process's own arguments, with the executable first,
                // not the args given to OnStart. These overrides are applied after LoadProperties,
                // so they take precedence over the settings file.
                if (commandLineArgs != null)
                {
                    foreach (string arg in commandLineArgs)
                    {
                        // Arguments take the form NAME:value, so -host:server1 sets RepositoryHost
                        // to server1, while the executable path and other arguments match no case.
                        string[] commandLineValues = arg.Split(':');
                        switch (commandLineValues[0].ToUpper())
                        {
                            case "HOST":
                            case "-HOST":
                            case "REPOSITORYHOST":
                            case "-REPOSITORYHOST":
                                // A bare HOST with no colon part leaves the loaded value
                                // unchanged.
                                if (commandLineValues.Count() > 1)
                                {
                                    CoreSettings.RepositoryHost = commandLineValues[1];
                                    _logX.InfoFormat("CLI override of RepositoryHost option: {0}", commandLineValues[1]);
                                }
                                break;
                            case "DATABASE":
                            case "-DATABASE":
                            case "REPOSITORYDATABASE":
                            case "-REPOSITORYDATABASE":
                                if (commandLineValues.Count() > 1)
                                {
                                    CoreSettings.RepositoryDatabase = commandLineValues[1];
                                    _logX.InfoFormat("CLI override of RepositoryDatabase option: {0}", commandLineValues[1]);
                                }
                                break;
                        }
                    }
                }

                // Stored in the static field so OnStop and Dispose reach the same scheduler.
                _scheduler = Scheduler.Instance;
                // The web service is given the scheduler before the thread that starts it is
                // launched.
                WebService.Initialize(_scheduler);

                // Each of these three starts on its own thread with a 30-second retry, so a
                // failing one holds up neither the others nor the scheduler start below.
                ThreadHelper.StartBackground("WebService.Start()", () => RetryAction(WebService.Start, 30000));
                ThreadHelper.StartBackground("RepositoryManager.Initialize()", () => RetryAction(RepositoryManager.Initialize, 30000));
                ThreadHelper.StartBackground("EvbeRen.AddApplication()", () => RetryAction(EvbeRen.TryAddApplication, 30000));

                _scheduler.StartOnThread();
                return true;
            }
            catch (Exception ex)
            {
                // An exception makes Startup return false, and RetryAction then tries again.
                ExceptionLogger.Log(_logX, "Failed to start service!", ex);
            }
            return false;
        }

        #region LoadProperties()

        /// <summary>
        /// Any exception is logged and turns into a false result, and Startup then fails and is
        /// retried.
        /// </summary>
        private static bool LoadProperties()
        {
            using TracerX.CallEnder x = _logX.InfoCall("LoadProperties");
           
            try
            {
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                string assemblyVersion = executingAssembly.GetName().Version.ToString();
                if (!Properties.Settings.Default.SettingsVersion.Equals(assemblyVersion))
                {
                    UpgradeApplicationSettings(assemblyVersion);
                }

                // load settings from .NET file
                Properties.Settings.Default.Reload();

                // === Copy Designer Settings to Core Settings ===
                CoreSettings.RepositoryDatabase = Properties.Settings.Default.RepositoryDatabase;
                CoreSettings.RepositoryHost = Properties.Settings.Default.RepositoryHost;
                CoreSettings.DefaultTcpPort = Properties.Settings.Default.DefaultTcpPort;
                CoreSettings.DefaultTcpPortSecure = Properties.Settings.Default.DefaultTcpPortSecure;
                CoreSettings.MaxJobThreads = Properties.Settings.Default.MaxJobThreads;
                CoreSettings.JobTimeout = Properties.Settings.Default.JobTimeout;
                CoreSettings.AddInstanceTimeout = Properties.Settings.Default.AddInstanceTimeout;
                CoreSettings.SqlCommandTimeout = Properties.Settings.Default.SqlCommand_Timeout;
                CoreSettings.MaxInstanceThreads = Properties.Settings.Default.MaxInstanceThreads;
                CoreSettings.DefaultUrlPort = Properties.Settings.Default.DefaultUrlPort;
                CoreSettings.CoreServicesBaseUrl = Properties.Settings.Default.CoreServicesBaseUrl;
                CoreSettings.OleContext = Properties.Settings.Default.OleContext;
                ObjectLogger.Dump(_logX, Properties.Settings.Default, 1);

                CommonGlobals.DisableIcmpPing = Properties.Settings.Default.DisableIcmpPing;
                _logX.InfoFormat("DisableIcmpPing:{0}", CommonGlobals.DisableIcmpPing);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(_logX, "An error occurred reading the Service settings.", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// upgrades the application settings after an update is performed so that user settings persist
        /// </summary>
        /// <param name="applicationVersion"></param>
        private static void UpgradeApplicationSettings(string applicationVersion)
        {
            // Errors here are only logged, and LoadProperties still goes on to reload and copy the
            // settings.
            try
            {
                //grab the configuration
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                //grab the applicationSettings section
                ConfigurationSectionGroup settingsGroup = config.GetSectionGroup("applicationSettings");

                // Without this section in the exe configuration nothing is upgraded or stamped, so
                // the next start compares versions again.
                ClientSettingsSection section = settingsGroup.Sections["Melretro.SQLelements.Service.Properties.Settings"] as ClientSettingsSection;
                if (section == null)
                {
                    return;
                }

                //force Settings file to update to newer file if updating
                Properties.Settings.Default.Upgrade();

                //if no version setting in user.config, may be first time running version on this PC
                XmlNode firstRunTemplate = null;
                List<string> missingSettings = new List<string>();
                // SettingsVersion is always listed so the new version gets written even when its
                // element exists; other names are added only when the section lacks them.
                missingSettings.Add("SettingsVersion");

                foreach (SettingsProperty property in Properties.Settings.Default.Properties)
                {
                    SettingElement settingsSettingElement = section.Settings.Get(property.Name);
                    if (settingsSettingElement == null)
                    {
                        missingSettings.Add(property.Name);
                    }
                    else if (firstRunTemplate == null)
                    {
                        // The value XML of the first setting found in the file serves as the
                        // template that supplies the document and element name for values built
                        // from scratch.
                        firstRunTemplate = settingsSettingElement.Value?.ValueXml;
                    }
                }

                foreach (string name in missingSettings)
                {
                    SettingsProperty property = Properties.Settings.Default.Properties[name];

                    //only handling the string properties
                    if (property.SerializeAs == SettingsSerializeAs.String)
                    {
                        SettingElement settingsElement = section.Settings.Get(property.Name);
                        if (settingsElement != null)
                        {
                            section.Settings.Remove(settingsElement);
                            section.Settings.Add(settingsElement);
                        }

                        //build it from scratch
                        if (settingsElement == null)
                        {
                            settingsElement = new SettingElement(name, property.SerializeAs);
                            settingsElement.Value = new SettingValueElement();
                            // The new value is an empty element named like the template and
                            // created in the template's document, so it can be attached there.
                            settingsElement.Value.ValueXml = firstRunTemplate.OwnerDocument.CreateElement(firstRunTemplate.Name);
                            section.Settings.Add(settingsElement);
                        }

                        //use the version from the App config
                        string value = property.Name.Equals("SettingsVersion") ? applicationVersion : property.DefaultValue.ToString();
                        // Existing text is overwritten in place, and a value with no child nodes
                        // gets a new text node.
                        if (settingsElement.Value.ValueXml.HasChildNodes)
                        {
                            if (settingsElement.Value.ValueXml.ChildNodes[0] is XmlText text)
                            {
                                text.Value = value;
                            }
                        }
                        else
                        {
                            XmlNode textNode = firstRunTemplate.OwnerDocument.CreateTextNode(value);
                            settingsElement.Value.ValueXml.AppendChild(textNode);
                        }
                    }
                }

                //persist the configuration
                config.Save();
            }
            catch (Exception ex)
            {
                _logX.Error("Error upgrading application settings file: ", ex);
            }
        }
        #endregion

        /// <summary>
        /// Releases the designer container and the static scheduler and sets both to null, so a
        /// repeated call skips them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                    components = null;
                }

                if (_scheduler != null)
                {
                    _scheduler.Dispose();
                    _scheduler = null;
                }
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "SQLelements Service";
        }
        #endregion

        #region Fields and private delegates

        /// <summary>
        /// Volatile so the polling threads see changes made by the Ctrl-C handler and by OnStop.
        /// </summary>
        private volatile bool ctrlc;
        private volatile bool stopping;

        /// <summary>
        /// Static, so every WindowsService instance in the process shares one scheduler.
        /// </summary>
        private static Scheduler _scheduler = null; //singleton

        private static Mutex _instanceMutex;
        
        /// <summary>
        /// Matches steps such as Startup, WebService.Start and RepositoryManager.Initialize, where
        /// true means done and false means retry.
        /// </summary>
        private delegate bool RetryActionDelegate();

        private System.ComponentModel.IContainer components;
        static ThreadStart bw;
        #endregion

    }
}

/*
 * Holds process-wide settings for the core service. Tunable defaults such as timeouts, ports,
 * thread limits and availability-check intervals are public static fields that any caller can read
 * or overwrite at run time. Constant key strings, job names and metric ids are fixed at compile
 * time. The SQL command timeout is not stored here: it is forwarded to SqlServerHelper so that
 * helpers in the common library share the same value. Assigning CoreServicesBaseUrl raises
 * CoreServicesBaseUrlChanged. Two nested enums describe monitored states as bit flags and name
 * transitions between states.
 */
#region

using System;
using System.Net;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Core.Enums;

#endregion

namespace Melretro.SQLelements.Core
{
  internal static class CoreSettings
  {
    #region Event Delegates

    /// <summary>
    /// Raised from the CoreServicesBaseUrl setter after the new value is stored, so a handler that
    /// reads CoreServicesBaseUrl already sees the new address.
    /// </summary>
    public static event EventHandler<EventArgs> CoreServicesBaseUrlChanged;

    #endregion


    #region EMail values

    /// <summary>
    /// A single shared instance created when the class is first used; the field is public and not
    /// readonly, so a caller can replace it and all later readers get the new object.
    /// </summary>
    public static EmailSettings emailSettings = new EmailSettings();

    #endregion

    #region Constants

    /// <summary>
    /// Has no backing field of its own, so a value written straight to
    /// SqlServerHelper.DefaultCommandTimeout by other code is what this getter returns.
    /// </summary>
    public static int SqlCommandTimeout
    {
      get
      {
        // SQL command timeout is stored in SqlServerHelper
        // do this so that the helpers in the common library can make use of the default command timeout
        return SqlServerHelper.DefaultCommandTimeout;
      }
      set
      {
        // SQL command timeout is stored in SqlServerHelper
        // do this so that the helpers in the common library can make use of the default command timeout
        SqlServerHelper.DefaultCommandTimeout = value;
      }
    }
    public static int SqlCommandDeleteTimeout = 0;

    public static int wmiConnectionTimeout = 20;

    public static string RepositoryConnectionString
    {
      get { return ""; }
    }

    public static string RepositoryDatabase = "SQLelementsRepository";
    /// <summary>
    /// Evaluated once, when the class is initialized, so a later host rename is not reflected until
    /// the process restarts.
    /// </summary>
    public static string RepositoryHost = Dns.GetHostName();

    public static int DefaultTcpPortSecure = 5297;
    public static int DefaultTcpPort = 5298;

    public static int MaxJobThreads = 10; //WMI Throttling.
    public static int JobTimeout = 60 * 10; // (in seconds so this is 10 minutes)
    public static int AddInstanceTimeout = 60;  // (in seconds so this is 1 minute)
    public static int OleContext = 5;
    public static int MaxInstanceThreads = 10;
    public static string SqlApplicationName = "Melretro SQL Elements";

    public static int DefaultUrlPort = 9275;

    /// <summary>
    /// The UDP port discovery sends its SQL Server Browser (SSRP) queries to; the browser listens on 1434.
    /// </summary>
    public static int SsrpPort = 1434;

    public static string BaseUrl
    {
      get
      {
        //Might look to see if external address of server could be looked up some other way.
        string serverName = Dns.GetHostName();
        return string.Format("http://{0}:{1}/SQLelements", serverName, DefaultUrlPort);
      }
    }

    /// <summary>
    /// The default keeps its own literal port 9275 and does not follow later changes to
    /// DefaultUrlPort.
    /// </summary>
    private static string _coreServicesBaseUrl = "http://localhost:9275/EvbeRen";

    public static string CoreServicesBaseUrl
    {
      get { return _coreServicesBaseUrl; }
      set
      {
        _coreServicesBaseUrl = value;
        // Handler exceptions are caught and logged here, so assigning the property never throws
        // because of a subscriber, but subscribers after a failing one in the invocation list are
        // not called.
        try
        {
          if (CoreServicesBaseUrlChanged != null)
            CoreServicesBaseUrlChanged(EventArgs.Empty, EventArgs.Empty);
        }
        catch (Exception ex)
        {
          Common.ExceptionLogger.Log("CoreServicesBaseUrlChanged Exception!", ex);
        }
      }
    }


    /// <summary>
    /// Members declared const are copied into calling code at compile time and cannot be changed at
    /// run time, unlike the static fields in this class.
    /// </summary>
    public const int Scheduler_RetryInterval = 1000;

    public static LoggingFlags LoggingFlags = LoggingFlags.Default;

    public const string CompanyName = "Melretro";
    public const string ProductName = "Melretro SQL Elements";
    public const string DefaultApplicationName = "Melretro SQL Elements";
    public const int ProductId = 3500;

    /// <summary>
    /// The doubled backslashes are C# escapes, so the stored path holds single backslashes between
    /// its segments.
    /// </summary>
    public const string ELEMENTS_REGISTRY_PATH = "Software\\Melretro\\SQLelements";
    public const string ELEMENTS_REGISTRY_CONFIGINFO = "ConfigInfo";

    public const string Exception_ServerAlreadyRunning =
      "Another instance of the Service is already running. Only one instance may be run at a time. Aborting service startup.";

    public const string Exception_ErrorLoadingPreferences = "An error occurred reading the Service settings.";

    // metric groups
    public const int Metric_Group_Server = 1;
    public const int Metric_Group_Availability = 2;

    /// <summary>
    /// These defaults can be overwritten at run time; volatile makes each read see the latest write
    /// from any thread without taking a lock.
    /// </summary>
    public static volatile int AvailabilityCheckInterval = 30;
    public static volatile int AvailabilityCheckConnectTimeout = 15;
    public static volatile int AvailabilityDownAlertWaitTime = 0;
    public static volatile int AvailabilitySlowAlertWaitTime = 0;

    #region metrics

    public const int Metric_InstanceUnavailable = 31000;
    public const int Metric_HostServerUnavailable = 31001;
    public const int Metric_MetricUnavailable = 31027;
    public const int Metric_MissingSPCounters = 31118;
    public const int Metric_MissingIISCounters = 31119;
    public const int Metric_MissingSQLCounters = 31120;

    #endregion

    #region Jobs

    public const string Jobs_DiscoverInstances = "Discover Instances";
    public const string Jobs_CheckAvailability = "Check Instance Availability";

    public const string Jobs_GroomDatabase = "Groom Database";
    public const string Jobs_UpdateStatistics = "Update Statistics";
    
    #endregion

    #region ServerConfig

    public const string ServerConfig_ServerHost = "ServerHost";
    public const string ServerConfig_ServerVersion = "ServerVersion";
    public const string ServerConfig_ServerPort = "ServerPort";
    public const string ServerConfig_ServerPortSecure = "ServerPort-Secure";
    public const string ServerConfig_ServerOS = "ServerOS";

    public const string ServerConfig_RepositoryVersion = "RepositoryVersion";
    public const string ServerConfig_RepositoryDatabase = "RepositoryDatabase";
    public const string ServerConfig_RepositoryHost = "RepositoryHost";
    public const string ServerConfig_RepositoryHostVersion = "RepositoryHostVersion";

    #endregion

    #region Availability

    public const string Availability_CheckInterval_Key = "Availability.CheckIntervalSeconds";

    public const string Availability_ConnectTimeout_Key = "Availability.ConnectTimeoutSeconds";

    public const string Availability_DownAlertWaitTime_Key = "Availability.DownAlertWaitMinutes";

    public const string Availability_SlowAlertWaitTime_Key = "Availability.SlowAlertWaitMinutes";

    #endregion

    #region Email Constants

    public const string EMail_SMTPServerName = "EMail.SMTPServerName";
    public const string EMail_SMTPPortNumber = "EMail.SMTPPortNumber";
    public const string EMail_UseSSL = "EMail.UseSSL";
    public const string EMail_UserName = "EMail.UserName";
    public const string EMail_Password = "EMail.UserOther";
    public const string EMail_FromAddr = "EMail.FromAddr";
    public const string EMail_ReplyToAddr = "EMail.ReplyToAddr";
    public const string EMail_ToList = "EMail.ToList";
    public const string EMail_CCList = "EMail.CCList";
    public const string EMail_Footer = "EMail.Footer";

    #endregion

    #region General Constants

    public const string General_AutoRegisterDiscoveredInstances = "General.AutoRegisterDiscoveredInstances";

    public const string General_AutoRegisterExcludeEnterpriseEditionInstances =
      "General.AutoRegisterExcludeEnterpriseEditionInstances";

    public const string General_AutoRegisterExcludeBIEditionInstances =
      "General.AutoRegisterExcludeBIEditionInstances";

    public const string General_AutoRegisterExcludeWebEditionInstances =
      "General.AutoRegisterExcludeWebEditionInstances";

    public const string General_AutoRegisterExcludeDeveloperEditionInstances =
      "General.AutoRegisterExcludeDeveloperEditionInstances";

    public const string General_AutoRegisterExcludeStandardEditionInstances =
      "General.AutoRegisterExcludeStandardEditionInstances";

    public const string General_AutoRegisterExcludeExpressEditionInstances =
      "General.AutoRegisterExcludeExpressEditionInstances";

    public const string General_AutoRegisterExcludeOtherEditionInstances =
      "General.AutoRegisterExcludeOtherEditionInstances";

    public const string General_AutoRegisterExcludeUnknownEditionInstances =
      "General.AutoRegisterExcludeUnknownEditionInstances";

    #endregion

    #endregion

    /// <summary>
    /// With [Flags], states combine by bitwise OR, so Warning | Critical is 6. All is 0xFF and
    /// therefore also sets the bits above Disabled; a test such as (value &amp; Disabled) != 0
    /// still isolates one state.
    /// </summary>
    [Flags]
    public enum MonitoredStateFlags
    {
      None = 0,
      OK = 0x1,
      Warning = 0x2,
      Critical = 0x4,
      Disabled = 0x8,

      All = 0xFF
    }

    /// <summary>
    /// The numeric values are explicit and not contiguous, so code that stores or compares these
    /// members as integers depends on these exact numbers.
    /// </summary>
    public enum StateEvent
    {
      OK_OK = 0,
      OK_WARNING = 18,
      OK_CRITICAL = 20,
      OK_DISABLED = 22,

      WARNING_OK = 33,
      WARNING_WARNING = 34,
      WARNING_CRITICAL = 36,
      WARNING_DISABLED = 38,

      CRITICAL_OK = 65,
      CRITICAL_WARNING = 66,
      CRITICAL_CRITICAL = 68,
      CRITICAL_DISABLED = 70,

      DISABLED_OK = 81,
      DISABLED_WARNING = 82,
      DISABLED_CRITICAL = 84,
      DISABLED_DISABLED = 86,
    }
  }
}

namespace Melretro.SQLelements.Core.Enums
{
    using System.ComponentModel;
    
    /// <summary>
    /// This equates to the *availability* of Wmi on a host machine.
    /// </summary>
    public enum WmiAvailability
    {
        /// <summary>
        /// Unknown
        /// </summary>
        [Description("Unknown")]
        Unknown,

        /// <summary>
        /// Connected
        /// </summary>
        [Description("Connected")]
        Connected,

        /// <summary>
        /// Access Denied
        /// </summary>
        [Description("Authentication Failed")]
        AccessDenied,

        /// <summary>
        /// Not Authorized
        /// </summary>
        [Description("Not Authorized")]
        NotAuthorized,

        /// <summary>
        /// WMI only accesible by users in sysadmin role
        /// </summary>
        [Description("User must be in sysadmin role")]
        NotSysadmin,

        /// <summary>
        /// Ole Automation Disabled
        /// xp_cmdshell requires Ole automation
        /// </summary>
        [Description("OLE Automation Disabled")]
        OleAutomationDisabled,

        /// <summary>
        /// Local Credentials Required when doing local connection
        /// </summary>
        [Description("Local connection required blank credentials")]
        LocalCredentialsRequired,

        /// <summary>
        /// Connection Timeout
        /// </summary>
        [Description("Server Connection Timeout")]
        ServerConnectionTimeout,

        /// <summary>
        /// COM Exception
        /// </summary>
        [Description("COM Exception")]
        COMException,

        /// <summary>
        /// Unknown Error
        /// </summary>
        [Description("Unknown Error")]
        UnknownError

    }
}

namespace Melretro.SQLelements.Core.Enums
{
    using System.ComponentModel;

    /// <summary>
    /// This equates to the *status* of the instance
    /// </summary>
    public enum InstanceState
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
        /// Authentication Failure
        /// </summary>
        [Description("Authentication Failed")]
        AuthFailure,

        /// <summary>
        /// Connection Failed
        /// </summary>
        [Description("Connection Failed")]
        ConnectionFailed,

        /// <summary>
        /// Connection Timeout
        /// </summary>
        [Description("Connection Timeout")]
        ConnectionTimeout,

        /// <summary>
        /// Server Connection Failed
        /// </summary>
        [Description("Server Connection Failed")]
        ServerConnectionFailed,

        /// <summary>
        /// Server Connection Timeout
        /// </summary>
        [Description("Server Connection Timeout")]
        ServerConnectionTimeout,

        /// <summary>
        /// Does not support version 2000 or greater
        /// </summary>
        [Description("Unsupported SQL Server Version")]
        Unsupported = 7,

        /// <summary>
        /// Unknown Error
        /// </summary>
        [Description("Unknown Error")]
        UnknownError = 8,

        /// <summary>
        /// Failed Response Check
        /// </summary>
        [Description("Failed Response Check")]
        FailedResponseCheck = 9,

        /// <summary>
        /// Slow Response Time (only valid for AvailableState)
        /// </summary>
        [Description("Slow Response Time")]
        SlowResponseTime = 0x03E8
    }
}

namespace Melretro.SQLelements.Core.Repository
{
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Implicit values from 0 in declared order, so an unset status reads as Pending. Add new
    /// members at the end to keep existing numbers.
    /// </summary>
    public enum RepositoryConnectionStatus
    {
        /// <summary>
        /// Pending Repository check
        /// </summary>
        Pending,

        /// <summary>
        /// Repository belongs to another monitor
        /// </summary>
        IncorrectRepository,

        /// <summary>
        /// Repository is connected
        /// </summary>
        Connected,

        /// <summary>
        /// Repository incompatible release version
        /// </summary>
        IncompatibleVersion,

        /// <summary>
        /// Repository connection timeout
        /// </summary>
        ConnectionTimeout,

        /// <summary>
        /// Repository network unreachable
        /// </summary>
        NetworkUnreachable,

        /// <summary>
        /// Repository host unreachable
        /// </summary>
        HostUnreachable,

        /// <summary>
        /// Unknown Failure
        /// </summary>
        Unknown,

        /// <summary>
        /// Repository connection not configured
        /// </summary>
        NotConfigured,

        /// <summary>
        /// Authentication failure
        /// </summary>
        AuthFailure,

        /// <summary>
        /// Repository maintenance
        /// </summary>
        MaintenanceRunning,

        /// <summary>
        /// Beta version is not supported
        /// </summary>
        IncompatibleBetaVersion
    }
}

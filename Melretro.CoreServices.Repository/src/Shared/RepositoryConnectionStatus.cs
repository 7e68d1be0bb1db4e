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
        IncompatibleBetaVersion,

        // Names CoreServices' BusService reads for the statuses RepositoryManager sets:
        Initialized = Connected, // the repository is connected and at this version: ready
        NotAuthorized = AuthFailure, // the repository refused the service's login
        NotInitialized = NotConfigured, // no usable repository connection information
        ServiceUpgradeFoundAndInitializing = MaintenanceRunning, // RepositoryManager reports its upgrade in progress as maintenance
        UpgradeFoundAndNonUpgradableService = IncompatibleVersion // a version the service could not upgrade to its own (e.g. a newer one)
    }
}

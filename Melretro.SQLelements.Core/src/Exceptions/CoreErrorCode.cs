/*
 * Numeric error codes for core failures, kept in the band 10001 to 19999 and grouped by area:
 * general and SQL Server connection errors, then repository status errors, then licensing from
 * 10100, then databases from 10200.
 */
namespace Melretro.SQLelements.Core.Exceptions
{
    /// <summary>
    /// ErrorCode representing custom WebException constraints.
    /// </summary>
    public enum CoreErrorCode
    {
        #region Error Codes 10001-19999 should be reserved for the core

        GeneralError                    = 10001,
        DestinationNetworkUnreachable   = 10002,
        HostUnreachable                 = 10003,
        InstanceAlreadyExists           = 10004,
        SqlServerConnectionFailure      = 10005,
        SqlServerVersionReadFailure     = 10006,
        SqlVersionNotSupported          = 10007,
        SqlServerAuthFailure            = 10008,
        SqlServerException              = 10009,
        FailedToFindInstance            = 10010,
        InstanceHasAlreadyBeenRemoved   = 10011,
        InstanceIsNotRegistered         = 10012,

        /// <summary>
        /// The trailing comments pair these codes with RepositoryConnectionStatus names, but the
        /// numbers do not follow the status values: NotConfigured is status 8 yet
        /// RepositoryNotConfigured is 10020. Connected and IncompatibleBetaVersion have no code
        /// here, so any mapping has to go by name rather than by adding an offset.
        /// </summary>
        RepositoryConnectionPending         = 10013,    //  "Pending"
        RepositoryIncorrect                 = 10014,    //  Status 'IncorrectRepository'
        RepositoryIncompatibleVersion       = 10015,    //  Status 'IncompatibleRepositoryVersion'
        RepositoryConnectionTimeout         = 10016,    //  Status 'ConnectionTimeout'
        RepositoryNetworkUnreachable        = 10017,    //  Status 'NetworkUnreachable'
        RepositoryHostUnreachable           = 10018,    //  Status 'HostUnreachable'
        RepositoryUnknown                   = 10019,    //  Status 'Unknown'
        RepositoryNotConfigured             = 10020,    //  Status 'NotConfigured'
        RepositoryAuthFailure               = 10021,    //  Status 'AuthFailure'
        RepositoryMaintenanceRunning        = 10022,    //  Status 'MaintenanceRunning'
        RepositoryUnknownStatus             = 10023,    // default case for switch of RepositoryStatus
        FailedToFindInstanceView            = 10024,

        ExpiredLicense                      = 10100,
        LicenseCountExceeded                = 10101,

        FailedToFindDatabase                = 10200,
        #endregion
        /// <summary>
        /// MaxErrorCode at 20000 lies just past the reserved band and names no error; it only
        /// bounds the range.
        /// </summary>
        MaxErrorCode                        = 20000,
    }
}

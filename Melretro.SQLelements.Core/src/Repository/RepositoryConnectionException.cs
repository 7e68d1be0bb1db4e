/*
 * Reports a failed repository connection as a CoreException. The constructor turns the connection
 * status into a CoreErrorCode for the base class and keeps the original status, so callers can
 * read either the general error code or the specific status.
 */
using System;
using Melretro.SQLelements.Core.Exceptions;

namespace Melretro.SQLelements.Core.Repository {
    [Serializable]
    internal sealed class RepositoryConnectionException : CoreException
    {
        RepositoryConnectionStatus errorStatus;

        /// <summary>
        /// GetCoreErrorCode is static because the base constructor call runs before the instance
        /// exists, where instance members cannot be used.
        /// </summary>
        public RepositoryConnectionException(RepositoryConnectionStatus errorStatus, string message) : base(GetCoreErrorCode(errorStatus), message)
        {
            this.errorStatus = errorStatus;
        }

        /// <summary>
        /// Maps each listed status to its own code. Unknown maps to RepositoryUnknown, while any
        /// status not listed falls to the default and gets RepositoryUnknownStatus, so the two
        /// codes mean different things.
        /// </summary>
        private static CoreErrorCode GetCoreErrorCode(RepositoryConnectionStatus errorStatus) {
            switch (errorStatus) {
                case RepositoryConnectionStatus.AuthFailure:
                    return CoreErrorCode.RepositoryAuthFailure;
                case RepositoryConnectionStatus.ConnectionTimeout:
                    return CoreErrorCode.RepositoryConnectionTimeout;
                case RepositoryConnectionStatus.Pending:
                    return CoreErrorCode.RepositoryConnectionPending;
                case RepositoryConnectionStatus.IncorrectRepository:
                    return CoreErrorCode.RepositoryIncorrect;
                case RepositoryConnectionStatus.IncompatibleVersion:
                   return CoreErrorCode.RepositoryIncompatibleVersion;
                case RepositoryConnectionStatus.NetworkUnreachable:
                   return CoreErrorCode.RepositoryNetworkUnreachable;
                case RepositoryConnectionStatus.HostUnreachable:
                   return CoreErrorCode.RepositoryHostUnreachable;
                case RepositoryConnectionStatus.Unknown:
                   return CoreErrorCode.RepositoryUnknown;
                case RepositoryConnectionStatus.NotConfigured:
                    return CoreErrorCode.RepositoryNotConfigured;
                case RepositoryConnectionStatus.MaintenanceRunning:
                    return CoreErrorCode.RepositoryMaintenanceRunning;
                default:
                    return CoreErrorCode.RepositoryUnknownStatus;
            }
        }
        
        /// <summary>
        /// Returns the status passed to the constructor, with more detail than the mapped code.
        /// </summary>
        public RepositoryConnectionStatus ErrorStatus
        {
            get { return errorStatus; }
        }
    }
}

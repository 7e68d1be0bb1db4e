/*
 * Defines the numeric error codes of CoreServices and an exception type that carries one of them
 * next to its message.
 */
using System;

namespace Melretro.CoreServices.Common
{
    /// <summary>
    /// The error codes CoreServices exceptions carry.
    /// </summary>
    public enum CoreErrorCode
    {
        /// <summary>
        /// The codes count up from here, so RepositoryAuthenticationError is 20002 and
        /// RepositoryConnectionUnknownError is 20011. Inserting a member in the middle renumbers
        /// every member after it.
        /// </summary>
        RepositoryGeneralError = 20001,
        RepositoryAuthenticationError,
        RepositoryConnectionTimeoutError,
        RepositoryConnectionPendingError,
        RepositoryIncorrectRepositoryError,
        RepositoryIncompatibleVersionError,
        RepositoryUnreachableError,
        RepositoryHostUnreachableError,
        RepositoryConnectionNotConfiguredError,
        RepositoryConnectionMaintenanceError,
        RepositoryConnectionUnknownError
    }

    /// <summary>
    /// An exception that carries a CoreErrorCode.
    /// </summary>
    [Serializable]
    public class CoreException : Exception
    {
        public CoreException(CoreErrorCode errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        public CoreErrorCode ErrorCode { get; private set; }
    }
}

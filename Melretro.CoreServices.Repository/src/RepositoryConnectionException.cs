using Melretro.CoreServices.Common;

namespace Melretro.CoreServices.Repository
{
	/// <summary>
	/// An exception that occurs during an attempted connection to the repository database.
	/// </summary>
	internal sealed class RepositoryConnectionException : CoreException
	{
		/// <summary>
		/// Kept so DiagnoseException can copy this status into the manager's last known status.
		/// </summary>
		private RepositoryConnectionStatus errorStatus;

		/// <summary>
		/// Initializes a new instance of the RepositoryConnectionException class 
		/// </summary>
		/// <param name="errorStatus">The error status</param>
		/// <param name="message">The error message</param>
		public RepositoryConnectionException(RepositoryConnectionStatus errorStatus, string message) : base(GetCoreErrorCode(errorStatus), message)
		{
			this.errorStatus = errorStatus;
		}

		/// <summary>
		/// Gets the core error code that corresponds to the repository error status.
		/// </summary>
		private static CoreErrorCode GetCoreErrorCode(RepositoryConnectionStatus errorStatus)
		{
			// Statuses not listed here, such as Connected or IncompatibleBetaVersion, fall to the
			// default. Unknown maps to RepositoryGeneralError, which is a different code from the
			// default's RepositoryConnectionUnknownError.
			switch (errorStatus)
			{
				case RepositoryConnectionStatus.AuthFailure:
					return CoreErrorCode.RepositoryAuthenticationError;
				case RepositoryConnectionStatus.ConnectionTimeout:
					return CoreErrorCode.RepositoryConnectionTimeoutError;
				case RepositoryConnectionStatus.Pending:
					return CoreErrorCode.RepositoryConnectionPendingError;
				case RepositoryConnectionStatus.IncorrectRepository:
					return CoreErrorCode.RepositoryIncorrectRepositoryError;
				case RepositoryConnectionStatus.IncompatibleVersion:
					return CoreErrorCode.RepositoryIncompatibleVersionError;
				case RepositoryConnectionStatus.NetworkUnreachable:
					return CoreErrorCode.RepositoryUnreachableError;
				case RepositoryConnectionStatus.HostUnreachable:
					return CoreErrorCode.RepositoryHostUnreachableError;
				case RepositoryConnectionStatus.Unknown:
					return CoreErrorCode.RepositoryGeneralError;
				case RepositoryConnectionStatus.NotConfigured:
					return CoreErrorCode.RepositoryConnectionNotConfiguredError;
				case RepositoryConnectionStatus.MaintenanceRunning:
					return CoreErrorCode.RepositoryConnectionMaintenanceError;
				default:
					return CoreErrorCode.RepositoryConnectionUnknownError;
			}
		}

		/// <summary>
		/// Gets the associated connection status.
		/// </summary>
		public RepositoryConnectionStatus ErrorStatus
		{
			get { return this.errorStatus; }
		}
	}
}

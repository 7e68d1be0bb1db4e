/*
 * Exception types for core-service errors that carry a CoreErrorCode, cast to int and passed as
 * the numeric code of ErrorCodeException. PingStatusException adds an IPStatus. Its two subclasses
 * fix the error code, and NetworkUnreachableException fixes the status too.
 * InstanceAlreadyExistsException keeps both instances involved.
 */
using System;
using System.Net.NetworkInformation;
using Melretro.SQLelements.Common.Exceptions;
using Melretro.SQLelements.Core.Repository.Data;

namespace Melretro.SQLelements.Core.Exceptions
{
    [Serializable]
    class CoreException : ErrorCodeException
    {
        public CoreException(CoreErrorCode errorcode, string message)
            : base(((int)errorcode), message) { }
        public CoreException(CoreErrorCode errorcode, string message, Exception innerException)
            : base(((int)errorcode), message, innerException) { }
    }

    [Serializable]
    class HostUnreachableException : PingStatusException
    {
        /// <summary>
        /// Only the error code is fixed here, so any IPStatus the caller supplies is stored with
        /// it.
        /// </summary>
        public HostUnreachableException(IPStatus status, string message)
            : base(CoreErrorCode.HostUnreachable, status, message) { }
    }

    [Serializable]
    class NetworkUnreachableException : PingStatusException
    {
        public NetworkUnreachableException(string message)
            : base(CoreErrorCode.DestinationNetworkUnreachable, IPStatus.DestinationNetworkUnreachable, message) { }
    }

    [Serializable]
    class PingStatusException : CoreException
    {
        /// <summary>
        /// Settable after construction, so it can differ from the status passed to the constructor.
        /// </summary>
        public IPStatus PingStatus { get; set; }

        public PingStatusException(CoreErrorCode errorcode, IPStatus status, string message)
            : base(errorcode, message)
        {
            this.PingStatus = status;
        }
    }

    [Serializable]
    class InstanceAlreadyExistsException : CoreException
    {
        public Instance AddingInstance { get; set; }
        public Instance ExistingInstance { get; set; }

        /// <summary>
        /// adding must be non-null, since its Name is read to build the message; existing is only
        /// stored.
        /// </summary>
        public InstanceAlreadyExistsException(Instance adding, Instance existing)
            : base(CoreErrorCode.InstanceAlreadyExists, string.Format("{0} already exists and could not be added", adding.Name))
        {
            this.AddingInstance = adding;
            this.ExistingInstance = existing;
        }
    }
}

using System;

namespace Melretro.SQLelements.Common.Exceptions
{
    /// <summary>
    /// An exception that carries a numeric error code, so callers can tell failures apart without
    /// reading their messages.
    /// </summary>
    [Serializable]
    public class ErrorCodeException : Exception
    {
        public ErrorCodeException(int errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public ErrorCodeException(int errorCode, string message, Exception innerException)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
    }
}

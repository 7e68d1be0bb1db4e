using System;
using System.Runtime.Serialization;
using Melretro.SQLelements.Common.Exceptions;

namespace Melretro.SQLelements.Service.Web.Errors
{
    /// <summary>
    /// An exception as a client reads it: its error code (of an ErrorCodeException, else 0), its
    /// message and, wrapped the same way, the exception inside it.
    /// </summary>
    [DataContract]
    public class JsonExceptionWrapper
    {
        public JsonExceptionWrapper()
        {
        }

        /// <summary>
        /// A null exception leaves every member at its default.
        /// </summary>
        public JsonExceptionWrapper(Exception ex)
        {
            if (ex == null)
            {
                return;
            }

            ErrorCode = (ex as ErrorCodeException)?.ErrorCode ?? 0;
            Message = ex.Message;
            Type = ex.GetType().FullName;
            if (ex.InnerException != null)
            {
                InnerException = new JsonExceptionWrapper(ex.InnerException);
            }
        }

        [DataMember(Order = 1)]
        public int ErrorCode { get; set; }

        [DataMember(Order = 2)]
        public string Message { get; set; }

        [DataMember(Order = 3)]
        public string Type { get; set; }

        [DataMember(Order = 4, EmitDefaultValue = false)]
        public JsonExceptionWrapper InnerException { get; set; }
    }
}

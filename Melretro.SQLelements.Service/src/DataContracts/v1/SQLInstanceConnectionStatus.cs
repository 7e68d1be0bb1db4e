using System.Runtime.Serialization;
using Melretro.SQLelements.Service.Web.Errors;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    /// <summary>
    /// This object maps to the ConnectionStatus structure.
    /// Note that the serialization order of fields DOES Matter.
    /// These are the fields that the client will get in response to a request to test the connection for an instance
    /// </summary>
    [DataContract]
    public class SQLInstanceConnectionStatus
    {
        /// <summary>
        /// The serializer does not call this constructor when reading, so state set here would not
        /// survive a round trip.
        /// </summary>
        public SQLInstanceConnectionStatus()
        {
        }

        /// <summary>
        /// The instance ID
        /// </summary>
        [DataMember(Order = 1, Name = "ID")]
        public int UnifiedInstanceID { get; set; }

        /// <summary>
        /// The name of the instance
        /// </summary>
        [DataMember(Order = 2)]
        public string SQLServerName { get; set; }

        /// <summary>
        /// Exception error code where error code greater than 0 is an error.
        /// Error code 0 means no issues. A negative error code is a warning.
        /// </summary>
        [DataMember(Order = 3)]
        public int ErrorCode { get; set; }

        /// <summary>
        /// Exception error message
        /// </summary>
        [DataMember(Order = 4)]
        public string ErrorMsg { get; set; }

        /// <summary>
        /// An object with details about the exception errors and warnings. The Json object will have all exception error codes and messages.
        /// When the test is successful, it will still include warning messages if the exception contains any warning codes and messages. 
        /// </summary>
        [DataMember(Order=5)]
        public JsonExceptionWrapper Error { get; set; }
    }
}

/*
 * Serializable wrapper around a single string of logging flags; nothing here parses or checks that
 * string's format.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [DataContract]
    public class WebLoggingOptions
    {
        #region Constructors

        public WebLoggingOptions()
        {
        }

        #endregion

        #region Properties

        [DataMember]
        public string LoggingFlags { get; set; }

        #endregion
    }
}

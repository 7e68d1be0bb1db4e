/*
 * Composite reply for one server: the server, its configuration, its instances with host names,
 * its volumes and a count of network adapters. Nothing here fills or checks these members, so a
 * parameterless instance starts with null members and a zero count.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [DataContract]
    public class WebServerDetails
    {
        #region Constructors

        public WebServerDetails()
        {
        }

        #endregion

        #region Properties (REST)

        [DataMember]
        public WebServer Server { get; set; }

        [DataMember]
        public WebServerConfiguration ServerConfiguration { get; set; }

        [DataMember]
        public SQLInstanceWithHostNamesCollection Instances { get; set; }

        [DataMember]
        public SQLInstanceVolumeCollection Volumes { get; set; }

        [DataMember]
        public int NetworkAdapterCount { get; set; }

        #endregion
    }
}

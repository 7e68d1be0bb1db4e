/*
 * Carries the repository's Server record to clients as a serializable data contract holding its ID
 * and names.
 */
using System.Runtime.Serialization;
using Melretro.SQLelements.Core.Repository.Data;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    /// <summary>
    /// One host server, by its names.
    /// </summary>
    [DataContract]
    public class WebServer
    {
        public WebServer()
        {
        }

        internal WebServer(Server s)
        {
            // A null Server leaves ID at 0 and every name null.
            if (s == null)
            {
                return;
            }

            ID = s.ID;
            Name = s.Name;
            DnsHostName = s.DnsHostName;
            Domain = s.Domain;
        }

        [DataMember(Order = 1)]
        public int ID { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public string DnsHostName { get; set; }

        [DataMember(Order = 4)]
        public string Domain { get; set; }
    }
}

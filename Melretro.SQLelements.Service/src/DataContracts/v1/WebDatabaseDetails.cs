/*
 * Groups a database's data and log sizes in megabytes, the database itself, its files and whether
 * its instance is enabled into one serializable reply. The Order values fix the member sequence in
 * the serialized output, and nothing here computes or checks the sizes.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [DataContract]
    public class WebDatabaseDetails
    {
        #region Constructors

        public WebDatabaseDetails()
        {
        }

        #endregion

        #region Properties

        [DataMember(Order = 1)]
        public double DataSizeMB { get; set; }

        [DataMember(Order = 2)]
        public double LogSizeMB { get; set; }

        [DataMember(Order = 3)]
        public SQLDatabase Database { get; set; }

        [DataMember(Order = 4)]
        public SQLDatabaseFileCollection DatabaseFiles { get; set; }

        [DataMember(Order = 5)]
        public bool InstanceEnabled { get; set; }

        #endregion
    }
}

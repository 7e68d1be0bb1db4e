using System;
using System.Runtime.Serialization;

using TracerX;

namespace Melretro.SQLelements.Core.CommonLayer
{
    /// <summary>
    /// No Order or Namespace is given, so members go on the wire in alphabetical order under the
    /// default contract namespace.
    /// </summary>
    [DataContract]
    public class Application
    {
        #region Properties

        [DataMember]
        public Int32 Id { set; get; }

        [DataMember]
        public String Name { set; get; }

        [DataMember]
        public String Abbreviation { set; get; }

        [DataMember]
        public String Version { set; get; }

        [DataMember]
        public String ServiceBaseUrl { set; get; }

        [DataMember]
        public Boolean IsActive { set; get; }

        [DataMember]
        public DateTime UtcRegistered { set; get; }

        /// <summary>
        /// Null means no deletion time is set.
        /// </summary>
        [DataMember]
        public DateTime? UtcDeleted { set; get; }

        /// <summary>
        /// The user the application's service acts as, which CoreServices keeps with the
        /// application. It is not a DataMember, so it is not sent to clients.
        /// </summary>
        public User ServiceUser { set; get; }

        #endregion

        #region Constructors

        public Application()
        {
        }

        #endregion
    }
}

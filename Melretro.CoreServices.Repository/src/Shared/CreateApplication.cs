/*
 * Carries the name, abbreviation, version and service URL of an application to create, without
 * Application's id, status or timestamps; Name, Abbreviation and ServiceBaseUrl must be present or
 * deserialization fails.
 */
using System;
using System.Runtime.Serialization;

namespace Melretro.SQLelements.Core.CommonLayer
{
    [DataContract]
    public class CreateApplication
    {
        #region Properties

        [DataMember(Order = 1, IsRequired = true)]
        public String Name { set; get; }

        [DataMember(Order = 2, IsRequired = true)]
        public String Abbreviation { set; get; }

        [DataMember(Order = 3)]
        public String Version { set; get; }

        [DataMember(Order = 4, IsRequired = true)]
        public String ServiceBaseUrl { set; get; }

        #endregion

        #region Constructors

        public CreateApplication()
        {
        }

        #endregion
    }
}

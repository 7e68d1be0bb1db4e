/*
 * Holds a user's id and email address, filled by User's explicit conversion, plus a list type for
 * many of them.
 */
using System.Runtime.Serialization;
using TracerX;

namespace Melretro.SQLelements.Core.CommonLayer
{
    [CollectionDataContract]
    public class CoreUserSettingsCollection : System.Collections.Generic.List<CoreUserSettings>
    { }

    [DataContract]
    public class CoreUserSettings
    {
        [DataMember]
        public int UserId { get; set; }

        [DataMember]
        public string EmailAddress { get; set; }
    }
}

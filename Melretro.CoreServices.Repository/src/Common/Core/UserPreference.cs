using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.CoreServices.Common.Core
{
    /// <summary>
    /// The preferences of one user in one product: the keys to read, or the one key and value to
    /// store.
    /// </summary>
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class UserPreference
    {
        [DataMember(Order = 1)]
        public Int32 UserID { get; set; }

        [DataMember(Order = 2)]
        public Int32 ProductID { get; set; }

        [DataMember(Order = 3)]
        public List<KeyValue> KeyValueList { get; set; }
    }

    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class KeyValue
    {
        [DataMember(Order = 1)]
        public String Key { get; set; }

        [DataMember(Order = 2)]
        public String Value { get; set; }
    }
}

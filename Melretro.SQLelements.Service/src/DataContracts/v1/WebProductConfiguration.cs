/*
 * Product-level auto-registration settings: one switch for registering discovered instances plus
 * eight per-edition exclusion switches, serialized in the fixed sequence given by Order.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [DataContract]
    public class WebProductConfiguration
    {
        #region Constructors

        public WebProductConfiguration()
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// All nine members are bool?, so a setting the caller left out stays null and can be told
        /// apart from an explicit false.
        /// </summary>
        [DataMember(Order = 1)]
        public bool? AutoRegisterDiscoveredInstances { get; set; }

        /// <summary>
        /// No rule here links the exclusion flags to the master switch, so every combination,
        /// including exclusions set while registration is off, can be represented.
        /// </summary>
        [DataMember(Order = 2)]
        public bool? AutoRegisterExcludeEnterpriseEditionInstances { get; set; }

        [DataMember(Order = 3)]
        public bool? AutoRegisterExcludeStandardEditionInstances { get; set; }

        [DataMember(Order = 4)]
        public bool? AutoRegisterExcludeDeveloperEditionInstances { get; set; }

        [DataMember(Order = 5)]
        public bool? AutoRegisterExcludeBIEditionInstances { get; set; }

        [DataMember(Order = 6)]
        public bool? AutoRegisterExcludeWebEditionInstances { get; set; }

        [DataMember(Order = 7)]
        public bool? AutoRegisterExcludeExpressEditionInstances { get; set; }

        [DataMember(Order = 8)]
        public bool? AutoRegisterExcludeOtherEditionInstances { get; set; }

        [DataMember(Order = 9)]
        public bool? AutoRegisterExcludeUnknownEditionInstances { get; set; }

        #endregion
    }
}

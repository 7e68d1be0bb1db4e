/*
 * Status entries of the service and the response that lists them. ServiceStatus turns a
 * ServiceState value into its number and the text of its Description attribute, along with an
 * optional error message. GetServiceStatusResponse carries a list of these entries together with a
 * version and a run flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Melretro.CoreServices.Common.Core
{
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class ServiceStatus
    {
        /// <summary>
        /// State is the ServiceState number and Message its description. Error holds the
        /// message of the exception that led to this state, or null.
        /// </summary>
        public ServiceStatus(ServiceState state, Exception ex)
        {
            State = (int)state;
            // Looks up the enum member's field by the member's name to read its Description
            // attribute.
            var description = (DescriptionAttribute)Attribute.GetCustomAttribute(typeof(ServiceState).GetField(state.ToString()), typeof(DescriptionAttribute));
            // Without a Description attribute the message is the member name itself.
            Message = description != null ? description.Description : state.ToString();
            Error = ex != null ? ex.Message : null;
        }

        [DataMember]
        public int State { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string Error { get; set; }
    }

    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class GetServiceStatusResponse
    {
        /// <summary>
        /// Nullable, so the flag can be left unset, which is distinct from false.
        /// </summary>
        [DataMember]
        public bool? CanRun { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public List<ServiceStatus> ServiceStatuses { get; set; }
    }
}

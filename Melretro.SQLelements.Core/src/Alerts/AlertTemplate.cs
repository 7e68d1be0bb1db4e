/*
 * Data contract holding an alert's text templates, serialized in declared order; Plural serves as
 * a format string that receives an alert count when several alerts are reported together.
 */
using System;
using System.Runtime.Serialization;

namespace Melretro.SQLelements.Core.Alerts
{
    [DataContract]
    public class AlertTemplate
    {
        public AlertTemplate() { }

        [DataMember(Order = 1)]
        public int ID { get; set; }

        [DataMember(Order = 2)]
        public String Plural { get; set; }

        [DataMember(Order = 3)]
        public String Title { get; set; }

        [DataMember(Order = 4)]
        public String Preview { get; set; }

        [DataMember(Order = 5)]
        public String KnowledgeBase { get; set; }

        [DataMember(Order = 6)]
        public String PluralPreview { get; set; }
    }
}

/*
 * Holds one alert threshold: a metric, an optional instance, database and resource scope, and
 * critical, warning and informational levels, serialized in the fixed Order values. Equality
 * compares every field, while hashing uses only ID, so equal records always hash alike.
 */
using System;
using System.Runtime.Serialization;

namespace Melretro.SQLelements.Core.Alerts
{
    [DataContract]
    public class AlertThreshold
    {
        public AlertThreshold()
        {
        }

        [DataMember(Order = 1)]
        public int ID { get; set; }

        [DataMember(Order = 2)]
        public int MetricID { get; set; }

        [DataMember(Order = 3)]
        public Int32? InstanceID { get; set; }

        [DataMember(Order = 4)]
        public Int32? DatabaseID { get; set; }

        [DataMember(Order = 5)]
        public Int32? ResourceID { get; set; }

        [DataMember(Order = 6)]
        public String ResourceType { get; set; }

        [DataMember(Order = 7)]
        public Boolean IsEnabled { get; set; }

        [DataMember(Order = 8)]
        public Double Critical { get; set; }

        [DataMember(Order = 9)]
        public Double Warning { get; set; }

        [DataMember(Order = 10)]
        public Double Informational { get; set; }

        public override bool Equals(object obj)
        {
            // Objects that are not AlertThreshold become null here and take the null branch below,
            // giving false.
            return Equals(obj as AlertThreshold);
        }

        public bool Equals(AlertThreshold obj)
        {
            // base.Equals(null) is object reference equality with this non-null instance, so it
            // yields false.
            if (ReferenceEquals(null, obj)) return base.Equals(obj);

            // Nullable IDs match when both are null, and the doubles must be exactly equal.
            return ID == obj.ID && MetricID == obj.MetricID && InstanceID == obj.InstanceID && DatabaseID == obj.DatabaseID && ResourceID == obj.ResourceID && ResourceType == obj.ResourceType && IsEnabled == obj.IsEnabled && Critical == obj.Critical && Warning == obj.Warning && Informational == obj.Informational;
        }

        public override int GetHashCode()
        {
            // Records with the same ID but a different Warning share this hash yet are unequal,
            // which hashed collections allow.
            return ID.GetHashCode();
        }
    }
}

/*
 * Builds a serializable recommendation from an alert and its matching alert definition.
 * Identifiers, metric, severity and names come from the Alert and its Key. Category and the
 * formatted title, preview and KB text come from the definition, which formats them using the
 * alert. The instance id is translated to a unified id before it is exposed.
 * SQLInstanceRecommendationCollection is a plain serializable list and has no conversion
 * constructor.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Melretro.SQLelements.Core.Alerts;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [DataContract]
    public class SQLInstanceRecommendation
    {
        public SQLInstanceRecommendation()
        { }

        internal SQLInstanceRecommendation(Alert item, AlertDefinition currentAlertDef)
        {
            // A null alert yields an all-default object. currentAlertDef is dereferenced without a
            // check, so it must be supplied whenever item is non-null.
            if (item == null)
                return;

            ID = item.AlertId;
            Metric = item.Metric;
            Severity = item.Severity;
            Category = currentAlertDef.MetaData.Category;
            Title = currentAlertDef.GetFormattedTitle(item);
            Preview = currentAlertDef.GetFormattedPreview(item);
            KB = currentAlertDef.GetFormattedKB(item);
            if (item.Key.InstanceId.HasValue)
            {
                // Only positive instance ids go through InstanceManager.GetUnifiedInstanceID.
                // Zero, negative and null ids are copied unchanged; for example, an id of 0 stays
                // 0 and null stays null.
                if (item.Key.InstanceId.Value > 0)
                    UnifiedInstanceID = Melretro.SQLelements.Core.InstanceManager.GetUnifiedInstanceID(item.Key.InstanceId.Value);
                else
                    UnifiedInstanceID = item.Key.InstanceId;
            }
            else
            {
                UnifiedInstanceID = item.Key.InstanceId;
            }
            DatabaseId = item.Key.DatabaseId;
            ResourceId = item.Key.ResourceId;
            ResourceType = item.Key.ResourceType;
            InstanceName = item.InstanceName;
            DatabaseName = item.DatabaseName;
            ResourceName = item.ResourceName;

        }

        [DataMember(Order = 1)]
        public int ID { get; set; }

        [DataMember(Order = 2)]
        public string Category { get; set; }

        [DataMember(Order = 3)]
        public AlertMetrics Metric { get; set; }

        [DataMember(Order = 4)]
        public Severity Severity { get; set; }

        /// <summary>
        /// Serialized under the name InstanceID, so clients receive the unified id under that key
        /// rather than the property name.
        /// </summary>
        [DataMember(Name = "InstanceID", Order = 5)]
        public int? UnifiedInstanceID { get; set; }

        [DataMember(Order = 6)]
        public string InstanceName { get; set; }

        [DataMember(Order = 7)]
        public int? DatabaseId { get; set; }

        [DataMember(Order = 8)]
        public string DatabaseName { get; set; }

        [DataMember(Order = 9)]
        public int? ResourceId { get; set; }

        [DataMember(Order = 10)]
        public string ResourceType { get; set; }

        [DataMember(Order = 11)]
        public string ResourceName { get; set; }

        [DataMember(Order = 12)]
        public string Title { get; set; }

        [DataMember(Order = 13)]
        public string Preview { get; set; }

        [DataMember(Order = 14)]
        public string KB { get; set; }
    }

    [CollectionDataContract]
    public class SQLInstanceRecommendationCollection : List<SQLInstanceRecommendation>
    {
        public SQLInstanceRecommendationCollection() { }
    }
}

/*
 * Declares the WCF contract for alert operations, exposed as JSON over HTTP under relative paths
 * that begin with Alerts/. Each operation maps one HTTP verb and URI template to a method. GET
 * operations take every argument from the query string, while the PUT operations that carry an
 * object read it from the request body as JSON. The contract sets no call order between
 * operations. Alert metadata, thresholds, subscriptions, action items and availability-check
 * options each travel as their own data contract type.
 */
#region

using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;
using Melretro.SQLelements.Core.Alerts;
using Melretro.SQLelements.Service.DataContracts.v1;

#endregion

namespace Melretro.SQLelements.Service.ServiceContracts.v1
{
    /// <summary>
    /// ServiceContract has no name argument, so the contract is published under the interface name;
    /// the base address that these relative templates hang off comes from the endpoint hosting it.
    /// </summary>
    [ServiceContract]
    public interface IAlertManager
    {
        /// <summary>
        /// The query key template binds to include_template because the framework matches the
        /// template variable, not the key, to the parameter. A request that leaves the key out gets
        /// false, and one without metric_id gets 0.
        /// </summary>
        [Description("Get meta data for a given metric id")]
        [OperationContract]
        [WebInvoke(Method = "GET",
            UriTemplate = "Alerts/GetAlertMetaData?metric_id={metric_id}&template={include_template}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        AlertMetaDataCollection GetAlertMetaData(int metric_id, bool include_template);

        /// <summary>
        /// This PUT and SetAlertDisabled take the metric id only from the query string and send no
        /// body. The enabled state is fixed by which path is called, not by a parameter.
        /// </summary>
        [OperationContract]
        [Description("Set alert enabled")]
        [WebInvoke(Method = "PUT",
            UriTemplate = "Alerts/SetAlertEnabled?metric_id={metric_id}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void SetAlertEnabled(int metric_id);

        [OperationContract]
        [Description("Set alert disabled")]
        [WebInvoke(Method = "PUT",
            UriTemplate = "Alerts/SetAlertDisabled?metric_id={metric_id}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void SetAlertDisabled(int metric_id);

        /// <summary>
        /// Every filter arrives through the query string. Omitted int keys become 0 and omitted
        /// string keys become null; for example, Alerts/GetAlertThreshold?metric_id=5 calls with
        /// metric_id 5, database_id 0, resource_id 0 and both strings null. instance_id is a
        /// string, so sending 0 for it arrives as the text "0", not as an absent value.
        /// </summary>
        [Description("Get a list of alert thresholds.  Omit query parameters not needed for filtering or specify 0 for the _id parameters.")]
        [OperationContract]
        [WebInvoke(Method = "GET",
            UriTemplate =
                "Alerts/GetAlertThreshold?metric_id={metric_id}&instance_id={instance_id}&database_id={database_id}&resource_id={resource_id}&resource_type={resource_type}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        AlertThresholdCollection GetAlertThresholds(int metric_id, string instance_id, int database_id, int resource_id, string resource_type);

        /// <summary>
        /// user_id is taken as raw query text; an omitted key arrives as null.
        /// </summary>
        [Description("Get users alert subscription settings")]
        [OperationContract]
        [WebInvoke(Method = "GET",
            UriTemplate = "Alerts/GetSubscriptions?user_id={user_id}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        AlertSubscriptionCollection GetAlertSubscription(string user_id);

        /// <summary>
        /// With the default bare body style, the request body is the JSON form of a single
        /// AlertSubscription, not an object that wraps it under the parameter name.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT",
            UriTemplate = "Alerts/SetSubscriptions",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [Description("Set users alert subscription settings")]
        void SetAlertSubscription(AlertSubscription settings);

        /// <summary>
        /// This operation and RefreshAlerts both read an IdCollection as the bare JSON body and
        /// return no content.
        /// </summary>
        [OperationContract]
        [Description("Clear the list of alert ids")]
        [WebInvoke(Method = "PUT",
            UriTemplate = "Alerts/ClearAlerts",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void ClearAlerts(IdCollection alertIds);

        [OperationContract]
        [Description("Rerun jobs that created the given alert ids")]
        [WebInvoke(Method = "PUT",
            UriTemplate = "Alerts/RefreshAlerts",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void RefreshAlerts(IdCollection alertIds);

        /// <summary>
        /// The query key metric_id binds to the parameter metric, because the template variable is
        /// {metric}. The metric id therefore arrives as an unconverted string, unlike the int
        /// metric_id of the other alert operations; omitted keys arrive as null.
        /// </summary>
        [Description("Get action items. instance_id is optional")]
        [OperationContract]
        [WebInvoke(Method = "GET",
            UriTemplate = "Alerts/GetActionItemData?instance_id={instance_id}&type={type}&metric_id={metric}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        SQLActionItemCollection GetActionItemData(string instance_id, string type, string metric);

        /// <summary>
        /// Takes no input and returns the same AvailabilityCheckOptions type that the PUT below
        /// accepts as its body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET",
            UriTemplate = "Alerts/GetAvailabilityCheckOptions",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [Description("Get availability check alert options")]
        AvailabilityCheckOptions GetAvailabilityCheckOptions();

        /// <summary>
        /// Reads a bare AvailabilityCheckOptions as the JSON body and returns nothing.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT",
            UriTemplate = "Alerts/SetAvailabilityCheckOptions",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [Description("Rerun jobs that created the given alert ids")]
        void SetAvailabilityCheckOptions(AvailabilityCheckOptions options);
    }
}

/*
 * Declares the WCF contract for filtered data views. It has three POST operations under DataViews/
 * that each take the same WebInstanceFilters object as the JSON body and each return their own
 * result type. One selects instance view data, one selects database view data, and one aggregates
 * instance data, so a client can reuse one filter object across all three.
 */
#region

using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;
using Melretro.SQLelements.Service.DataContracts.v1;

#endregion

namespace Melretro.SQLelements.Service.ServiceContracts.v1
{
    [ServiceContract]
    public interface IDataViews
    {
        /// <summary>
        /// POST is used although these operations only select data. Framework GET operations bind
        /// parameters only from the URI, and POST lets the filter object travel as a bare JSON
        /// request body instead.
        /// </summary>
        [WebInvoke(UriTemplate = "DataViews/SelectFilteredInstances",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        [Description("Select instance view data based on the given filters")]
        SelectFilteredInstancesResult SelectFilteredInstances(WebInstanceFilters filters);

        [OperationContract]
        [WebInvoke(UriTemplate = "DataViews/SelectFilteredInstanceDatabases",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [Description("Select database view data based on the given filters")]
        SelectFilteredInstanceDatabasesResult SelectFilteredInstanceDatabases(WebInstanceFilters filters);

        [OperationContract]
        [WebInvoke(UriTemplate = "DataViews/AggregateFilteredInstances",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [Description("Aggregate instances data based on the given filters")]
        AggregateFilteredInstancesResult AggregateFilteredInstances(WebInstanceFilters filters);
    }
}

/*
 * Declares the WCF contract that manages discovery settings over JSON HTTP, all under
 * Config/Discovery/. It covers three kinds of data: the overall discovery configuration, a list of
 * IP ranges and a list of domains. Ranges and domains each get the same set of get, insert, update
 * and delete operations. Reads use GET with the filter in the query string, inserts use POST, and
 * updates and deletes use PUT with the object or id array as the bare JSON body.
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
    public interface IConfigurationManager
    {
        [Description("Get discovery configuration")]
        [WebInvoke(Method = "GET",
            UriTemplate = "Config/Discovery/GetConfiguration",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        DiscoveryConfiguration GetDiscoveryConfiguration();

        /// <summary>
        /// The setter takes a SetDiscoveryConfiguration rather than the DiscoveryConfiguration the
        /// getter returns, so the read and write shapes are separate data contracts.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT",
            UriTemplate = "Config/Discovery/SetConfiguration",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [Description("Set discovery configuration")]
        void SetDiscoveryConfiguration(SetDiscoveryConfiguration newConfiguration);

        /// <summary>
        /// enabled is passed through as raw query text, not converted to bool, and an omitted key
        /// arrives as null. How null or other values filter the ranges is left to the implementing
        /// class.
        /// </summary>
        [Description("Get discovery ip ranges")]
        [WebInvoke(Method = "GET",
            UriTemplate = "Config/Discovery/GetIpRanges?enabled={enabled}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        DiscoveryIpRange[] GetDiscoveryIpRanges(string enabled);

        /// <summary>
        /// The new range is sent as the bare JSON body, and a DiscoveryIpRange is returned in the
        /// response body.
        /// </summary>
        [OperationContract]
        [Description("Add discovery ip range")]
        [WebInvoke(Method = "POST",
            UriTemplate = "Config/Discovery/InsertIpRange",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        DiscoveryIpRange InsertDiscoveryIpRange(DiscoveryIpRange newConfiguration);

        /// <summary>
        /// Update is a PUT with the whole range as the bare body and no response content.
        /// </summary>
        [Description("Update discovery ip range")]
        [OperationContract]
        [WebInvoke(Method = "PUT",
            UriTemplate = "Config/Discovery/UpdateIpRange",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void UpdateDiscoveryIpRange(DiscoveryIpRange newConfiguration);

        /// <summary>
        /// Deletion uses PUT, not DELETE, with the ids as a bare JSON array such as [3,7]. The
        /// parameter name rangeid plays no part in a bare body.
        /// </summary>
        [OperationContract]
        [Description("Delete discovery ip ranges")]
        [WebInvoke(Method = "PUT",
            UriTemplate = "Config/Discovery/DeleteIpRanges",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void DeleteDiscoveryIpRanges(int[] rangeid);

        /// <summary>
        /// Same filtering as GetDiscoveryIpRanges: the value stays a string and is null when the
        /// key is omitted.
        /// </summary>
        [Description("Get discovery domains")]
        [WebInvoke(Method = "GET",
            UriTemplate = "Config/Discovery/GetDomains?enabled={enabled}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        DiscoveryDomain[] GetDiscoveryDomains(string enabled);

        /// <summary>
        /// The new domain is the bare JSON body, and a DiscoveryDomain is returned in the response.
        /// </summary>
        [WebInvoke(Method = "POST",
            UriTemplate = "Config/Discovery/InsertDomain",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        [Description("Add discovery domain")]
        DiscoveryDomain InsertDiscoveryDomain(DiscoveryDomain newDomain);

        [Description("Update discovery domain")]
        [OperationContract]
        [WebInvoke(Method = "PUT",
            UriTemplate = "Config/Discovery/UpdateDomain",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void UpdateDiscoveryDomain(DiscoveryDomain newDomain);

        /// <summary>
        /// As with IP ranges, deletion is a PUT whose body is a bare JSON array of domain ids.
        /// </summary>
        [OperationContract]
        [Description("Delete discovery domain")]
        [WebInvoke(Method = "PUT",
            UriTemplate = "Config/Discovery/DeleteDomain",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void DeleteDiscoveryDomains(int[] domainids);
    }
}

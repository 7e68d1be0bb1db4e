/*
 * Gathers the version 1 contract and several manager and view contracts into one WCF service
 * contract, and adds one operation that answers an HTTP GET on "GetApiVersion" with the API
 * version as a JSON string.
 */
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;
using Melretro.SQLelements.Service.ServiceContracts.v1;

namespace Melretro.SQLelements.Service.ServiceContracts.v2
{
    /// <summary>
    /// A class implementing this interface must also implement every member of each inherited
    /// interface.
    /// </summary>
    [ServiceContract]
    public interface IWebService2 : IWebService1, ISQLInstanceManager, ISQLDatabaseManager, IScheduler,
        IAlertManager, IDataViews, IServerManager, ILicenseManager, IConfigurationManager, IInstanceViews
    {
        /// <summary>
        /// Get the current SQL Elements API version
        /// </summary>
        [OperationContract]
        [Description("Get the current SQL Elements API version")]
        [WebInvoke(Method = "GET", UriTemplate = "GetApiVersion",
            RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string GetApiVersion();
    }
}

/*
 * Declares a single WCF operation that returns SQL instances for a named view, combining a filter
 * object from the request body with the view name from the query string.
 */
#region

using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;
using Melretro.SQLelements.Core;
using Melretro.SQLelements.Core.Licensing;
using Melretro.SQLelements.Service.DataContracts.v1;

#endregion

namespace Melretro.SQLelements.Service.ServiceContracts.v1
{
    [ServiceContract]
    public interface IInstanceViews
    {
        /// <summary>
        /// viewName binds from the query string and is null when omitted. filters, the only
        /// parameter not in the template, is read as the bare JSON body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST",
            UriTemplate = "InstanceViews/FilteredSQLInstanceView?viewName={viewName}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [Description("Get a filtered view of SQL instances for a particular view definition - viewNames=managed,discovered,ignored,licenseinfo")]
        WebInstanceViewInstanceCollection FilteredSQLInstanceView(WebInstanceFilters filters, string viewName);
    }
}

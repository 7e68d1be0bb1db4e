/*
 * Declares the WCF contract for reading, setting and decoding a license over JSON HTTP. All three
 * operations return the same LicenseDetails type.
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
    public interface ILicenseManager
    {
        [Description("Get details of the current license.")]
        [OperationContract]
        [WebInvoke(Method = "GET",
            UriTemplate = "License/GetLicense",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        LicenseDetails GetLicenseDetails();

        /// <summary>
        /// license_key is bound from the query string, so WrappedRequest has no body parameter to
        /// wrap here. The operation answers with a LicenseDetails in the response body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT",
            UriTemplate = "License/SetLicense?license_key={license_key}",
            BodyStyle = WebMessageBodyStyle.WrappedRequest,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [Description("Set the license.")]
        LicenseDetails SetLicense(string license_key);

        /// <summary>
        /// Takes the key as a GET query value rather than through the PUT used by SetLicense, and
        /// returns the same LicenseDetails shape.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET",
            UriTemplate = "License/DecodeLicense?license_key={license_key}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [Description("Get details of the specified license key.")]
        LicenseDetails DecodeLicense(string license_key);
    }
}

using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;
using Melretro.CoreServices.Common.Core;

namespace Melretro.CoreServices.Common.Authentication
{
	/// <summary>
	/// The authentication service, hosted at {BaseUrl}/authenticate/basic and /ntlm. The caller's
	/// credentials come with the request; the answer is the user with its claims, signed.
	/// </summary>
	[ServiceContract]
	public interface IAuthenticate
	{
		/// <summary>
		/// With emit_token=true the answer also carries the complete Authorization header to send
		/// with later requests.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "?emit_token={emit_token}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Authenticate the caller and return its signed claims")]
		AuthenticatedUser GetUserToken(string emit_token);
	}
}

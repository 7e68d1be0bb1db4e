/*
 * Declares the WCF REST contract for reading servers: a list of all servers, and details for one
 * server, under Servers/ with JSON.
 */
using System;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

using Melretro.SQLelements.Service.DataContracts.v1;

namespace Melretro.SQLelements.Service.ServiceContracts.v1
{
	[ServiceContract]
	public interface IServerManager
	{
		[OperationContract]
		[WebInvoke(UriTemplate = "Servers/GetServers", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get a list of Servers")]
		WebServerCollection GetServers();

		/// <summary>
		/// All three ids arrive as separate strings from the query string, as in
		/// ?server_id=1&amp;host_id=2&amp;instance_id=3, and each one is bound independently by
		/// name.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Servers/GetServerDetails?server_id={server_id}&host_id={host_id}&instance_id={instance_id}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get detailed information for a Server")]
		WebServerDetails GetServerDetails(string server_id, string host_id, string instance_id);
	}
}

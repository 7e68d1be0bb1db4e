/*
 * Combines nine service contracts into one WCF contract. It inherits the instance, database,
 * scheduler, alert, data view, server, license, configuration and instance view operations. It
 * also adds service-wide operations for cleanup, process logging, version and status, the core
 * service URL, tags, email settings, change notifications, WADL output, test project files,
 * environment overview, logging options and product configuration. An endpoint bound to this
 * contract serves every inherited operation, so each UriTemplate and method pair across all the
 * inherited interfaces has to be unique within it.
 */
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;
using Melretro.SQLelements.Core.CommonLayer;
using Melretro.SQLelements.Service.DataContracts.v1;

namespace Melretro.SQLelements.Service.ServiceContracts.v1
{
	/// <summary>
	/// Inheriting these interfaces merges their operations into this contract, so paths such as
	/// Instances/... and Scheduler/... sit alongside the root-level paths declared below.
	/// </summary>
	[ServiceContract]
	public interface IWebService1 : ISQLInstanceManager, ISQLDatabaseManager, IScheduler, IAlertManager, IDataViews, IServerManager, ILicenseManager, IConfigurationManager, IInstanceViews
	{
		/// <summary>
		/// A POST with no parameters and no response body.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "ForceCleanup", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Force Cleanup")]
		void ForceCleanup();

		/// <summary>
		/// Also a POST with no parameters; it returns nothing to the caller.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "LogProcessInfo", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Log Process Information")]
		void LogProcessInfo();

		/// <summary>
		/// The string result is serialized as a JSON string value.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "GetVersion", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get the current SQL Elements version")]
		string GetVersion();

		[OperationContract]
		[WebInvoke(UriTemplate = "GetServiceStatus", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get the current status of the service")]
		GetServiceStatusResponse GetServiceStatus();

		[OperationContract]
		[WebInvoke(UriTemplate = "GetCoreServicesBaseUrl", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get the url currently being used by SQL Elements for the Melretro core service")]
		string GetCoreServicesBaseUrl();

		/// <summary>
		/// The url is passed in the query string, so it must be percent-encoded, as in
		/// ?url=http%3A%2F%2Fhost%3A8080%2F.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "SetCoreServicesBaseUrl?url={url}", Method = "PUT", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Update the url SQL Elements will use for the Melretro core service")]
		void SetCoreServicesBaseUrl(string url);

		/// <summary>
		/// The query key addempty maps to include_empty_tag, and WCF converts it to bool before the
		/// method is called.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "GetTags?addempty={include_empty_tag}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get the current tags defined for use in SQL Elements")]
		WeightedTags GetTags(bool include_empty_tag);

		[OperationContract]
		[WebInvoke(UriTemplate = "IsEmailConfigured", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Checks if email has been configured")]
		bool IsEmailConfigured();

		[OperationContract]
		[WebInvoke(UriTemplate = "GetEmailConfiguration", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get the outgoing email configuration")]
		EmailConfiguration GetEmailConfiguration();

		/// <summary>
		/// The bare PUT body is the EmailConfiguration object itself. SendTestEmail takes the same
		/// type, so settings can be tested with the payload that would be saved.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "SetEmailConfiguration", Method = "PUT", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Set the outgoing email configuration")]
		void SetEmailConfiguration(EmailConfiguration EmailConfiguration);

		[OperationContract]
		[WebInvoke(UriTemplate = "SendTestEmail", Method = "PUT", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Sends a test email to test the email configuration")]
		void SendTestEmail(EmailConfiguration EmailConfiguration);

		/// <summary>
		/// Exposed at the path NotifyChange rather than at a path matching the method name, so
		/// callers must use NotifyChange.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "NotifyChange", Method = "PUT", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Notification that a common resource has changed")]
		void ReceiveChangeNotification(ChangeNotification notification);

		/// <summary>
		/// Returns the WADL content as a single JSON string.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "GetWadl", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Return the Web Application Description Language file")]
		string GetWadl();

		/// <summary>
		/// The target path comes from the query string and must be percent-encoded; no body is
		/// read.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "WriteWadl?path={path}", Method = "PUT", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Write the Web Application Description Language file")]
		void WriteWadl(string path);

		/// <summary>
		/// Each of the four query keys has the same name as its parameter, and all four values are
		/// bound as strings on a GET.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "WriteTestProjectFiles?path={path}&propertiesFilename={propertiesFilename}&input_rally_testcase_csv={input_rally_testcase_csv}&output_rally_testcase_csv={output_rally_testcase_csv}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Write the test project files")]
		void WriteTestProjectFiles(string path, string propertiesFilename, string input_rally_testcase_csv, string output_rally_testcase_csv);

		[OperationContract]
		[WebInvoke(UriTemplate = "GetEnvironmentOverview", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Return overview information for the application")]
		WebEnvironmentOverview GetEnvironmentOverview();

		/// <summary>
		/// The bare PUT body is the WebLoggingOptions object.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "SetLoggingOptions", Method = "PUT", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Set the logging options")]
		void SetLoggingOptions(WebLoggingOptions options);



		/// <summary>
		/// Uses the same WebProductConfiguration type as SetProductConfiguration, so a result read
		/// here can be edited and sent back through the PUT.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "GetProductConfiguration", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get product configuration")]
		WebProductConfiguration GetProductConfiguration();

		[OperationContract]
		[WebInvoke(UriTemplate = "SetProductConfiguration", Method = "PUT", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Set product configuration")]
		void SetProductConfiguration(WebProductConfiguration config);
	}
}

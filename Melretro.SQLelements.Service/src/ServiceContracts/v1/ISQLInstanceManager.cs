/*
 * Declares the WCF REST contract for managing monitored SQL Server instances. It covers adding,
 * updating, removing, restoring, enabling and validating instances one at a time or in bulk, and
 * reading lists, counts and per-instance details such as hosts, volumes, mount points, tags,
 * recommendations and configuration. WebInvoke maps each operation to a path under Instances/ with
 * JSON requests and responses. GET operations take their inputs only from the query string, while
 * POST and PUT operations with the default bare body style receive their single non-URI parameter
 * as the whole JSON body. Query placeholders bind to parameters by name, so renaming a parameter
 * without editing its template breaks that binding.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ComponentModel;
using Melretro.SQLelements.Service.DataContracts.v1;
using Melretro.SQLelements.Core.CommonLayer;

namespace Melretro.SQLelements.Service.ServiceContracts.v1
{
	/// <summary>
	/// Marks the interface as a WCF service contract so that its operations can be merged into a
	/// contract that inherits it, such as IWebService1.
	/// </summary>
	[ServiceContract]
	public interface ISQLInstanceManager
	{
		/// <summary>
		/// The body style is bare, so the POST body is the SQLInstanceAdd JSON object itself rather
		/// than an object wrapping it, and the response is the resulting SQLInstance.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/AddSQLInstance", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Add SQL instance")]
		SQLInstance  AddSQLInstance(SQLInstanceAdd instance);

		/// <summary>
		/// Every bulk operation below, and ValidateSQLInstanceConnections, returns
		/// SQLInstanceConnectionStatusCollection, so clients read the results of all of them
		/// through one type.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/BulkAddSQLInstances", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Bulk add SQL instances")]
		SQLInstanceConnectionStatusCollection BulkAddSQLInstances(BulkSQLInstanceAdd instances);

		/// <summary>
		/// Bulk removal is a POST that carries a BulkSQLInstanceRemove body, whereas the single
		/// RemoveSQLInstance uses DELETE and takes the id from the query string.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/BulkRemoveSQLInstances", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Bulk remove SQL instances")]
		SQLInstanceConnectionStatusCollection BulkRemoveSQLInstances(BulkSQLInstanceRemove instances);

		/// <summary>
		/// Restore takes the same BulkSQLInstanceRemove request type as bulk remove, so one payload
		/// shape serves both directions.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/BulkRestoreSQLInstances", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Bulk restore SQL instances")]
		SQLInstanceConnectionStatusCollection BulkRestoreSQLInstances(BulkSQLInstanceRemove instances);

		/// <summary>
		/// Update uses the BulkSQLInstanceAdd request type, which it shares with bulk add and bulk
		/// validate.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/BulkUpdateSQLInstances", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Bulk add SQL instances")]
		SQLInstanceConnectionStatusCollection BulkUpdateSQLInstances(BulkSQLInstanceAdd instances);

		/// <summary>
		/// Because this takes BulkSQLInstanceAdd, a payload built for BulkAddSQLInstances can be
		/// posted here unchanged.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/BulkValidateSQLInstanceConnections", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Validate SQL instance connection configuration")]
		SQLInstanceConnectionStatusCollection BulkValidateSQLInstanceConnections(BulkSQLInstanceAdd instances);

		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/BulkEnableSQLInstances", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Bulk enable SQL instances")]
		SQLInstanceConnectionStatusCollection BulkEnableSQLInstances(BulkEnableSQLInstance instances);

		/// <summary>
		/// Takes and returns a SQLInstance, with the bare POST body being the instance object.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/ValidateSQLInstanceConnection", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Validate SQL instance connection configuration")]
		SQLInstance ValidateSQLInstanceConnection(SQLInstance instance);

		/// <summary>
		/// Unlike the bulk validate operation, this takes a plain SQLInstanceCollection, but it
		/// returns the same status collection type.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/ValidateSQLInstanceConnections", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Validate connection configuration for multiple SQL instances")]
		SQLInstanceConnectionStatusCollection ValidateSQLInstanceConnections(SQLInstanceCollection instances);

		/// <summary>
		/// Has no parameters, so the request is a plain GET of the path with no query string.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/GetSQLInstanceCounts", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get SQL instance counts")]
		SQLInstanceCounts GetSQLInstanceCounts();

		/// <summary>
		/// This and the three operations that follow it all return SQLInstanceCollection and differ
		/// only in which instances they select.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/GetAllSQLInstances", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get a list of SQL instances")]
		SQLInstanceCollection GetAllSQLInstances();

		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/GetRegisteredSQLInstances", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get a list of Registered SQL instances")]
		SQLInstanceCollection GetRegisteredSQLInstances();

		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/GetUnregisteredSQLInstances", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get a list of SQL instances that have been found but not registered for monitoring")]
		SQLInstanceCollection GetUnregisteredSQLInstances();

		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/GetRemovedSQLInstances", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get a list of SQL instances that have been removed from monitoring")]
		SQLInstanceCollection GetRemovedSQLInstances();

		/// <summary>
		/// The owner value is bound from ?owner=, so any spaces or reserved characters in it must
		/// be percent-encoded by the caller.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/GetAllSQLInstancesByOwner?owner={owner}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get a list of SQL instances by owner")]
		SQLInstanceCollection GetAllSQLInstancesByOwner(string owner);

		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/GetAllSQLInstancesByLocation?location={location}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get a list of SQL instances by location")]
		SQLInstanceCollection GetAllSQLInstancesByLocation(string location);

		/// <summary>
		/// Like the other per-instance reads, this receives instance_id as a string straight from
		/// the query; the contract does no parsing of it.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/GetInstanceHosts?instance_id={instance_id}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get a list of host servers for a SQL instance")]
		SQLInstanceHostCollection GetInstanceHosts(string instance_id);

		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/GetInstanceVolumes?instance_id={instance_id}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get a list of volumes for a SQL instance")]
		SQLInstanceVolumeCollection GetInstanceVolumes(string instance_id);

		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/GetInstanceMountPoints?instance_id={instance_id}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get a list of mount points for a SQL instance")]
		SQLInstanceMountPointCollection GetInstanceMountPoints(string instance_id);

		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/GetInstanceTags?instance_id={instance_id}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get a list of tags for a SQL instance")]
		WeightedTags GetInstanceTags(string instance_id);

		/// <summary>
		/// Because instance_id is typed as a string, the contract passes either form described here
		/// through unchanged.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/GetSQLInstance?instance_id={instance_id}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get a SQL Server Instance by name or id")]
		SQLInstance GetSQLInstance(string instance_id);

		/// <summary>
		/// WrappedRequest means the PUT body must be a JSON object with an "instance" member
		/// holding the SQLInstanceWithTags, for example {"instance":{...}}; a bare instance object
		/// will not bind. The response is not wrapped.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/UpdateSQLInstance", BodyStyle = WebMessageBodyStyle.WrappedRequest, Method = "PUT", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Update SQL instance")]
		SQLInstance UpdateSQLInstance(SQLInstanceWithTags instance);

		/// <summary>
		/// Uses DELETE with the id in the query string, sends no body and returns nothing.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/RemoveSQLInstance?instance_id={instance_id}", Method = "DELETE", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Remove SQL instance")]
		void RemoveSQLInstance(string instance_id);

		/// <summary>
		/// Restore is a PUT with the id in the query string, in contrast to the DELETE used for
		/// removal.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/RestoreSQLInstance?instance_id={instance_id}", Method = "PUT", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Restore deleted SQL instance")]
		void RestoreSQLInstance(string instance_id);

		/// <summary>
		/// Both parameters come from the query string, so the wrapped body style binds nothing from
		/// the body, and isenabled arrives as raw text rather than being converted to bool by the
		/// contract.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/EnableSQLInstance?instance_id={instance_id}&isenabled={isenabled}", BodyStyle = WebMessageBodyStyle.WrappedRequest, Method = "PUT", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Enable or disable SQL instance")]
		void EnableSQLInstance(string instance_id, string isenabled);

		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/GetInstanceOverview?instance_id={instance_id}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get a overview information for a SQL instance")]
		SQLInstanceOverview GetInstanceOverview(string instance_id);

		/// <summary>
		/// The query key include_cleared maps to the parameter include_cleared_alerts; for example
		/// ?instance_id=5&amp;include_cleared=true gives include_cleared_alerts = true. Because the
		/// parameter is bool, WCF converts the text, and a value that is not a valid boolean fails
		/// the request before the method runs.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/GetInstanceRecommendations?instance_id={instance_id}&include_cleared={include_cleared_alerts}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get current recommendation information for a SQL instance")]
		SQLInstanceRecommendationCollection GetInstanceRecommendations(string instance_id, bool include_cleared_alerts);

		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/GetInstanceConfigurations?instance_id={instance_id}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get configuration information for a SQL instance")]
		SQLInstanceConfigurationCollection GetInstanceConfigurations(string instance_id);

		/// <summary>
		/// A PUT with the id in the query string; the wrapped body style has no body parameter to
		/// bind.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/UnregisterSQLInstance?instance_id={instance_id}", BodyStyle = WebMessageBodyStyle.WrappedRequest, Method = "PUT", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Unregister the given SQL instance")]
		void UnregisterSQLInstance(string instance_id);

		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/GetDashboardInstances", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get a collection of instance information to display on the product dashboard")]
		WebDashboardInstanceCollection GetDashboardInstances();

		/// <summary>
		/// Takes no filter, whereas the locations, owners and versions lookups below all take
		/// include_disabled.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/GetSQLInstanceNames", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get a collection of instance names")]
		WebValueCollection GetSQLInstanceNames();

		/// <summary>
		/// include_disabled is a string, so its text reaches the implementation without conversion.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/GetSQLInstanceLocations?include_disabled={include_disabled}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get a collection of instance locations")]
		WebValueCollection GetSQLInstanceLocations(string include_disabled);

		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/GetSQLInstanceOwners?include_disabled={include_disabled}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get a collection of instance owners")]
		WebValueCollection GetSQLInstanceOwners(string include_disabled);

		/// <summary>
		/// The query keys managed, discovered and ignored bind to include_managed,
		/// include_discovered and include_ignored. For example,
		/// ?include_disabled=false&amp;managed=true&amp;discovered=false&amp;ignored=false passes
		/// four strings in that order.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/GetSQLInstanceVersions?include_disabled={include_disabled}&managed={include_managed}&discovered={include_discovered}&ignored={include_ignored}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get a collection of instance versions")]
		WebValueCollection GetSQLInstanceVersions(string include_disabled, string include_managed, string include_discovered, string include_ignored);

		/// <summary>
		/// Returns a single WebServer, while GetInstanceHosts returns the full host collection for
		/// the same instance id.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/GetActiveInstanceHostServer?instance_id={instance_id}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get the active server for the instance")]
		WebServer GetActiveInstanceHostServer(string instance_id);
	}
}

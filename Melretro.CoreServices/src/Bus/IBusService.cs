using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Melretro.CoreServices.Common.Core
{
	/// <summary>
	/// The bus REST API, hosted at {BaseUrl}/. Bodies are bare JSON: the body is the parameter's
	/// object itself. Path values arrive as strings and the implementation parses them; query
	/// values that are left out arrive as null.
	/// </summary>
	[ServiceContract]
	public interface IBusService
	{
		#region Applications

		[OperationContract]
		[WebInvoke(UriTemplate = "Applications", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get the registered applications")]
		ApplicationCollection GetApplications();

		/// <summary>
		/// An application with the same name and abbreviation is updated and returned instead of
		/// added again.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Applications", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Register an application")]
		Application CreateApplication(CreateApplication application);

		/// <summary>
		/// The literal segment "Url" takes precedence over an application id.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Applications/Url?servicebaseurl={servicebaseurl}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get the application with the given service base url")]
		Application GetApplicationFromUrl(string servicebaseurl);

		[OperationContract]
		[WebInvoke(UriTemplate = "Applications/{applicationid}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get an application")]
		Application GetApplication(string applicationid);

		[OperationContract]
		[WebInvoke(UriTemplate = "Applications/{applicationid}", Method = "PUT", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Update an application")]
		void UpdateApplication(string applicationid, UpdateApplication application);

		[OperationContract]
		[WebInvoke(UriTemplate = "Applications/{applicationid}", Method = "DELETE", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Delete an application")]
		void DeleteApplication(string applicationid);

		#endregion

		#region Application roles

		[OperationContract]
		[WebInvoke(UriTemplate = "Applications/{applicationid}/Roles", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get the roles of an application")]
		Roles GetApplicationRoles(string applicationid);

		[OperationContract]
		[WebInvoke(UriTemplate = "Applications/{applicationid}/Roles", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Add a role to an application")]
		ApplicationRole CreateApplicationRole(string applicationid, CreateApplicationRole value);

		[OperationContract]
		[WebInvoke(UriTemplate = "Applications/{applicationid}/Roles/{roleid}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get a role of an application")]
		ApplicationRole GetApplicationRole(string applicationid, string roleid);

		[OperationContract]
		[WebInvoke(UriTemplate = "Applications/{applicationid}/Roles/{roleid}", Method = "PUT", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Update a role of an application")]
		ApplicationRole UpdateApplicationRole(string applicationid, string roleid, UpdateApplicationRole value);

		[OperationContract]
		[WebInvoke(UriTemplate = "Applications/{applicationid}/Roles/{roleid}", Method = "DELETE", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Delete a role of an application")]
		void DeleteApplicationRole(string applicationid, string roleid);

		#endregion

		#region Application users

		[OperationContract]
		[WebInvoke(UriTemplate = "Applications/{applicationid}/Users", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get the users of an application with their roles")]
		ApplicationUsers GetApplicationUsers(string applicationid);

		[OperationContract]
		[WebInvoke(UriTemplate = "Applications/{applicationid}/Users", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Add an existing user to an application with roles")]
		ApplicationUser AddUserToApplication(string applicationid, CreateApplicationUser user);

		/// <summary>
		/// The literal segment "Name" takes precedence over a user id.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Applications/{applicationid}/Users/Name?username={username}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get a user of an application by name")]
		ApplicationUser GetApplicationUserForName(string applicationid, string username);

		[OperationContract]
		[WebInvoke(UriTemplate = "Applications/{applicationid}/Users/{userid}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get a user of an application")]
		ApplicationUser GetApplicationUser(string applicationid, string userid);

		[OperationContract]
		[WebInvoke(UriTemplate = "Applications/{applicationid}/Users/{userid}/Roles", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Give a user of an application more roles")]
		ApplicationUser AddRoleToApplicationUser(string applicationid, string userid, Roles roles);

		[OperationContract]
		[WebInvoke(UriTemplate = "Applications/{applicationid}/Users/{userid}/Roles", Method = "DELETE", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Take roles from a user of an application")]
		ApplicationUser RemoveRolesFromApplicationUser(string applicationid, string userid, Roles roles);

		#endregion

		#region Instances

		[OperationContract]
		[WebInvoke(UriTemplate = "Instances", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get all instances")]
		Instances GetInstances();

		/// <summary>
		/// Each CreateInstance gets its own result; one that fails carries the error as its
		/// Action.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Add instances, or find them by name")]
		CreateInstanceResults CreateInstances(CreateInstances createInstances);

		/// <summary>
		/// op is "and" (the default) or "or"; filters that are left out are not applied.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/Filtered?op={op}&name={name}&owner={owner}&location={location}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get the instances with the given name, owner and location")]
		Instances GetInstancesFiltered(string op, string name, string owner, string location);

		/// <summary>
		/// action is "update" (the default: replace the instance's tags), "add" or "delete". The
		/// answer is the outcome as text.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Instances/{instanceid}/Tags?action={action}", Method = "PUT", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Set the tags of an instance")]
		string SetInstanceTags(string instanceid, Tags tags, string action);

		#endregion

		#region Application instances

		/// <summary>
		/// applicationid "*" selects every application. ismanaged defaults to true, or to the
		/// opposite of isignored when only that is given.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Applications/{applicationid}/Instances?ismanaged={ismanaged}&isignored={isignored}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get the instances of an application")]
		Instances GetApplicationInstances(string applicationid, string ismanaged, string isignored);

		/// <summary>
		/// The body lists SetApplicationInstanceManaged and SetApplicationInstanceIgnored items.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Applications/{applicationid}/Instances", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Set the managed and ignored state of instances in an application")]
		ApplicationInstances SetApplicationInstances(string applicationid, SetApplicationInstanceRequests applicationInstanceRequests);

		/// <summary>
		/// applicationid "*" gives the instance's tags in every application.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Applications/{applicationid}/Instances/{instanceid}/Tags", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get the tags of an instance")]
		WeightedTags GetApplicationInstanceTags(string applicationid, string instanceid);

		#endregion

		#region Tags

		[OperationContract]
		[WebInvoke(UriTemplate = "Tags", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get all tags with their weights")]
		WeightedTags GetAllTags();

		[OperationContract]
		[WebInvoke(UriTemplate = "Tags", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Add tags")]
		void AddTags(Tags tags);

		[OperationContract]
		[WebInvoke(UriTemplate = "Tags", Method = "DELETE", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Delete tags")]
		void DeleteTags(Tags tags);

		[OperationContract]
		[WebInvoke(UriTemplate = "Tags/{oldname}?newname={newname}", Method = "PUT", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Rename a tag")]
		void RenameTag(string oldname, string newname);

		/// <summary>
		/// tags is a list separated by ',' or ';'.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Tags/Instances?tags={tags}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get the instances with the given tags")]
		Instances GetInstancesForTags(string tags);

		/// <summary>
		/// Every instance comes back, with Selected set on those that carry the tag (with all=true
		/// also those carrying its descendants).
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Tags/{tag}/Instances?all={all}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get the instances selected by a tag")]
		Instances GetInstancesForTag(string tag, bool all);

		/// <summary>
		/// Replaces the tag's membership with the instances given by id and by name.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Tags/{tag}/Instances", Method = "PUT", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Set the instances of a tag")]
		void SetTagInstances(string tag, SetInstances instances);

		#endregion

		#region Application tags

		[OperationContract]
		[WebInvoke(UriTemplate = "Applications/{applicationid}/Tags", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get the tags of an application's instances")]
		WeightedTags GetApplicationTags(string applicationid);

		/// <summary>
		/// tags is a list separated by ',' or ';'.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Applications/{applicationid}/Tags/Instances?tags={tags}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get the instances of an application with the given tags")]
		Instances GetApplicationInstancesForTags(string applicationid, string tags);

		/// <summary>
		/// The request selects tags by name or the Top most used ones; the answer lists the
		/// instance ids of each tag.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Applications/{applicationid}/Tags/Instances", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get the instance ids of an application by tag")]
		TagMembersList GetApplicationTagMembers(string applicationid, GetTagMembers request);

		/// <summary>
		/// "$" stands for "no tag"; the answer is a bare number.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Applications/{appid}/Tags/$/Instances?q=count", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Count the instances without a tag")]
		int GetCountOfInstancesWithNoTag(string appid);

		#endregion

		#region Users

		/// <summary>
		/// Only regular users (type "U") are listed.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Users", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get the users")]
		Users GetUsers();

		[OperationContract]
		[WebInvoke(UriTemplate = "Users", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Add a user")]
		User CreateUser(CreateUser createUser);

		/// <summary>
		/// The body is the array of user ids, for example [3,7].
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Users", Method = "DELETE", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Delete users")]
		void DeleteUsers(IntIds ids);

		/// <summary>
		/// The literal segment "Name" takes precedence over a user id.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Users/Name?username={userName}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get a user by name")]
		User GetUserForName(string userName);

		[OperationContract]
		[WebInvoke(UriTemplate = "Users/{userid}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get a user")]
		User GetUser(string userid);

		/// <summary>
		/// Values that are left out stay as they are.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Users/{userid}?name={newname}&isactive={isactive}&email={email}", Method = "PUT", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Rename, enable or disable a user, or change its email address")]
		void UpdateUser(string userid, string newname, string isactive, string email);

		[OperationContract]
		[WebInvoke(UriTemplate = "Users/{userid}", Method = "DELETE", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Delete a user")]
		void DeleteUser(string userid);

		#endregion

		#region Preferences

		/// <summary>
		/// POST because the keys to read come in the body.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Preferences", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get preferences of a user")]
		List<KeyValue> GetUserPreferences(UserPreference userPreference);

		[OperationContract]
		[WebInvoke(UriTemplate = "Preferences", Method = "PUT", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Store one preference of a user")]
		void UpdatePreference(UserPreference userPreference);

		#endregion

		#region Service

		[OperationContract]
		[WebInvoke(UriTemplate = "Version", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get the CoreServices version")]
		string GetVersion();

		[OperationContract]
		[WebInvoke(UriTemplate = "Status", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get the current status of the service")]
		GetServiceStatusResponse GetServiceStatus();

		#endregion
	}
}

/*
 * Hosts the service's REST API and implements its operations as thin adapters over the core
 * library. Start opens one WebServiceHost per API version, each with the same authentication
 * inspector plus error, help, delete-body and logging behaviors; Stop, or a failed Start, closes
 * them again, always under one lock on the static host list. Operations resolve instance ids
 * through ProductID or OptionalProductID and read true/false query strings through ParseFlag or
 * IsSet, then wrap the results in data contract collections. Bulk operations run each item through
 * GetConnectionStatuses. Initialize has to set the scheduler before requests arrive.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.IdentityModel.Policy;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Xml.Linq;

using TracerX;

using Melretro.CoreServices.Common.Diagnostics.Web;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.Diagnostics;
using Melretro.SQLelements.Common.Exceptions;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Flags;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core;
using Melretro.SQLelements.Core.Alerts;
using Melretro.SQLelements.Core.CommonLayer;
using Melretro.SQLelements.Core.Enums;
using Melretro.SQLelements.Core.Exceptions;
using Melretro.SQLelements.Core.Licensing;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services;
using Melretro.SQLelements.Core.Services.Jobs;
using Melretro.SQLelements.Core.Services.ServiceProcess;
using Melretro.SQLelements.Service.DataContracts.v1;
using Melretro.SQLelements.Service.Security;
using Melretro.SQLelements.Service.ServiceContracts.v1;
using Melretro.SQLelements.Service.ServiceContracts.v2;
using Melretro.SQLelements.Service.SoapUI;
using Melretro.SQLelements.Service.Web.Errors;

#endregion

namespace Melretro.SQLelements.Service.Web
{
    /// <summary>
    /// The service's REST API: IWebService1 at &lt;CoreSettings.BaseUrl&gt;/v1 and IWebService2 at
    /// /v2 on one WebServiceHost. Each operation converts between the data contracts and the core
    /// library's managers; instance ids in requests (unified ids or names) go through
    /// InstanceManager.GetProductInstanceID. An operation's error is answered by the endpoint's
    /// ErrorHandlerBehavior.
    /// </summary>
    public class WebService : IWebService2
    {
        /// <summary>
        /// One logger shared by the static hosting code, the nested RestApiLogger and every
        /// operation.
        /// </summary>
        private static readonly Logger _logX = Logger.GetLogger("WebService");

        /// <summary>
        /// _lock guards _hosts. Start, Stop and the CloseHosts call in Start's failure path all run
        /// while holding it, so a start and a stop never change the list at the same time.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly List<WebServiceHost> _hosts = new List<WebServiceHost>();
        /// <summary>
        /// Set by Initialize and read by RunJob, GetStatus, GetRunningJobs, RefreshAlerts,
        /// AddSQLInstance and LogProcessInfo. Initialize therefore belongs before Start opens the
        /// hosts to requests.
        /// </summary>
        private static Scheduler _scheduler;

        #region Hosting

        internal static void Initialize(Scheduler scheduler)
        {
            _scheduler = scheduler;
        }

        /// <summary>
        /// Opens a host for each API version; false (logged) when they cannot open, so the caller
        /// can retry.
        /// </summary>
        public static bool Start()
        {
            using (_logX.InfoCall("Start"))
            {
                lock (_lock)
                {
                    try
                    {
                        // The caller's token (or the service's own) is checked before each
                        // operation, as CoreServices does it under Mono.
                        var authentication = new AuthenticationInspector(new CustomAuthenticationManager().Authenticate);
                        // v1 opens before v2, and one inspector instance serves both. If v2 fails,
                        // the v1 host is already in _hosts for the catch to close.
                        _hosts.Add(OpenHost(typeof(IWebService1), "v1", authentication));
                        _hosts.Add(OpenHost(typeof(IWebService2), "v2", authentication));
                        _logX.InfoFormat("SQLelements REST Service started at {0}", CoreSettings.BaseUrl);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        ExceptionLogger.Log(_logX, "Failed to start the SQLelements REST Service", ex);
                        // Closes whatever did open and empties the list, so a later Start begins
                        // from an empty list. The false return lets the caller try again.
                        CloseHosts();
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// One host a version: Mono's WebServiceHost wants the endpoint of a service with several
        /// contracts at the host's base address.
        /// </summary>
        private static WebServiceHost OpenHost(Type contract, string version, AuthenticationInspector authentication)
        {
            // The base address ends with the version and a slash, so a BaseUrl of B gives B/v2/.
            var host = new WebServiceHost(typeof(WebService), new Uri(string.Format("{0}/{1}/", CoreSettings.BaseUrl, version)));
            // The endpoint's relative address is empty, so the endpoint sits exactly at that
            // versioned base address.
            ServiceEndpoint endpoint = host.AddServiceEndpoint(contract, EmptyBodyEncodingBindingElement.Wrap(new WebHttpBinding(WebHttpSecurityMode.TransportCredentialOnly)), "");
            endpoint.Behaviors.Add(new ErrorHandlerBehavior());
            endpoint.Behaviors.Add(new WebHttpBehaviorEx() { HelpEnabled = true });
            endpoint.Behaviors.Add(new DeleteBodyBehavior());
            endpoint.Behaviors.Add(authentication);
            endpoint.Behaviors.Add(new RestApiLogger());
            // Replaces the host's external authorization policies with CustomAuthorizationPolicy
            // alone.
            host.Authorization.ExternalAuthorizationPolicies = new ReadOnlyCollection<IAuthorizationPolicy>(new IAuthorizationPolicy[] { new CustomAuthorizationPolicy() });
            // An exception from Open propagates to Start, which then closes the hosts already
            // opened.
            host.Open();
            return host;
        }

        public static void Stop()
        {
            using (_logX.InfoCall("Stop"))
            {
                lock (_lock)
                {
                    CloseHosts();
                }
            }
        }

        /// <summary>
        /// Only hosts that are opening or opened get Close. A failing Close is logged and the loop
        /// moves on. The list is cleared afterwards even if some closes failed, so stale hosts are
        /// never reused.
        /// </summary>
        private static void CloseHosts()
        {
            foreach (WebServiceHost host in _hosts)
            {
                try
                {
                    if (host.State == CommunicationState.Opened || host.State == CommunicationState.Opening)
                    {
                        host.Close();
                    }
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(_logX, "Failed to stop the SQLelements REST Service", ex);
                }
            }
            _hosts.Clear();
        }

        /// <summary>
        /// The public contract of the API version with every interface it inherits (each interface
        /// declares only its own operations).
        /// </summary>
        public static Type[] GetPublicInterfaces(int version)
        {
            // Version 2 and above map to IWebService2 and anything lower to IWebService1; for
            // example, 5 gives IWebService2 and 0 gives IWebService1.
            Type contract = version >= 2 ? typeof(IWebService2) : typeof(IWebService1);
            // GetInterfaces returns every inherited interface, so the array holds the contract
            // first and then all of its bases, which BuildWadl walks.
            return new[] { contract }.Concat(contract.GetInterfaces()).ToArray();
        }

        /// <summary>
        /// Logs the requests and responses of the API as CoreSettings.LoggingFlags asks
        /// (SetLoggingOptions).
        /// </summary>
        private class RestApiLogger : IEndpointBehavior, IDispatchMessageInspector
        {
            /// <summary>
            /// The address returned here is handed back by WCF to BeforeSendReply as
            /// correlationState, so the response log line names the same address as the request.
            /// </summary>
            public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
            {
                // Flags are read on each message, so a SetLoggingOptions change takes effect from
                // the next request without restarting the hosts.
                LoggingFlags flags = CoreSettings.LoggingFlags;
                object http;
                if (flags.HasFlag(LoggingFlags.RestAPIRequest) && request.Properties.TryGetValue(HttpRequestMessageProperty.Name, out http))
                {
                    _logX.InfoFormat("REST request: {0} {1}", ((HttpRequestMessageProperty)http).Method, request.Headers.To);
                }
                if (flags.HasFlag(LoggingFlags.RestAPIRequestBody) && !request.IsEmpty)
                {
                    // Reading the body consumes the message, so Copy replaces request with a fresh
                    // copy that the operation can still read.
                    _logX.InfoFormat("REST request body: {0}", Copy(ref request));
                }
                return request.Headers.To;
            }

            public void BeforeSendReply(ref Message reply, object correlationState)
            {
                LoggingFlags flags = CoreSettings.LoggingFlags;
                object http;
                if (flags.HasFlag(LoggingFlags.RestAPIResponse) && reply != null)
                {
                    // A reply without an HTTP response property gets status 0, which the log line
                    // then shows as OK.
                    HttpStatusCode status = reply.Properties.TryGetValue(HttpResponseMessageProperty.Name, out http) ? ((HttpResponseMessageProperty)http).StatusCode : 0;
                    _logX.InfoFormat("REST response: {0} {1}", correlationState, status == 0 ? HttpStatusCode.OK : status);
                }
                if (flags.HasFlag(LoggingFlags.RestAPIResponseBody) && reply != null && !reply.IsEmpty)
                {
                    _logX.InfoFormat("REST response body: {0}", Copy(ref reply));
                }
            }

            private static string Copy(ref Message message)
            {
                // A Message can be read only once. It is buffered, the caller's reference is
                // replaced with one copy to send on, and a second copy is turned to text for the
                // log. int.MaxValue places no size limit on the buffer.
                MessageBuffer buffer = message.CreateBufferedCopy(int.MaxValue);
                message = buffer.CreateMessage();
                return buffer.CreateMessage().ToString();
            }

            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
            {
                // Registers this object as the message inspector of the endpoint it is added to;
                // the other behavior members have nothing to do.
                endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
            }

            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
            {
            }

            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
            {
            }

            public void Validate(ServiceEndpoint endpoint)
            {
            }
        }

        #endregion

        #region Helpers

        private static int ProductID(string instance_id)
        {
            // Every required instance id passes through here, so an unknown id fails in
            // InstanceManager.GetProductInstanceID.
            return InstanceManager.GetProductInstanceID(instance_id);
        }

        /// <summary>
        /// Null for an instance id left out (or given as 0, "no filter").
        /// </summary>
        private static int? OptionalProductID(string instance_id)
        {
            // For example, null, "" and "0" give null, while "42" gives ProductID("42").
            return string.IsNullOrEmpty(instance_id) || instance_id == "0" ? (int?)null : ProductID(instance_id);
        }

        private static int? OptionalID(int id)
        {
            // Numeric ids use 0 for no filter: 0 gives null and 7 gives 7.
            return id == 0 ? (int?)null : id;
        }

        private static Instance GetInstance(string instance_id)
        {
            // Resolves the request's id first, then loads the repository row by the resolved id.
            return RepositoryManager.p_GetInstanceByID(ProductID(instance_id));
        }

        /// <summary>
        /// A true or false query value; anything else is refused.
        /// </summary>
        private static bool ParseFlag(string value)
        {
            bool result;
            // bool.TryParse ignores case, so "TRUE" parses, while "yes", "1" or null throw
            // ArgumentException naming the value.
            if (!bool.TryParse(value, out result))
            {
                throw new ArgumentException(string.Format("'{0}' is not true or false.", value));
            }
            return result;
        }

        /// <summary>
        /// An optional flag: true only when given as true.
        /// </summary>
        private static bool IsSet(string value)
        {
            // Null or empty gives false without parsing; any other value must read as true or
            // false, so "maybe" still throws.
            return !string.IsNullOrEmpty(value) && ParseFlag(value);
        }

        private static IEnumerable<T> Top<T>(IEnumerable<T> items, int maxCount)
        {
            // A maxCount of 0 or less means no limit: Top(list, 0) returns everything and
            // Top(list, 5) returns the first five.
            return maxCount > 0 ? items.Take(maxCount) : items;
        }

        /// <summary>
        /// The distinct values in order, with one empty entry when some are empty.
        /// </summary>
        private static WebValueCollection ToWebValues(IEnumerable<string> values)
        {
            // Materialized once, because the values are scanned twice.
            List<string> list = values.ToList();
            // Values that differ only in case collapse to the first one seen, and the rest are
            // sorted by the default comparer. For example, "b", "A", "a", null gives "A", "b".
            var result = new WebValueCollection(list.Where(v => !string.IsNullOrEmpty(v)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v).Select(v => new WebValue { Value = v }));
            if (list.Any(string.IsNullOrEmpty))
            {
                // Called at most once, so any number of null or empty values yields a single empty
                // entry.
                result.AddEmptyEntry();
            }
            return result;
        }

        /// <summary>
        /// Runs the action for each item and reports each outcome; a failure is reported with its
        /// error code and does not stop the others.
        /// </summary>
        private static SQLInstanceConnectionStatusCollection GetConnectionStatuses<T>(IEnumerable<T> items, Func<T, string> nameOf, Func<T, SQLInstance> action)
        {
            var result = new SQLInstanceConnectionStatusCollection();
            // A null list gives an empty collection.
            foreach (T item in items ?? Enumerable.Empty<T>())
            {
                // The name is set before the action runs, so a failed item still reports the name
                // it was asked for.
                var status = new SQLInstanceConnectionStatus { SQLServerName = nameOf(item) };
                try
                {
                    SQLInstance instance = action(item);
                    // On success the status takes the returned instance's unified id and name.
                    status.UnifiedInstanceID = instance.UnifiedInstanceID;
                    status.SQLServerName = instance.SQLServerName;
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(_logX, string.Format("Instance {0} failed", status.SQLServerName), ex);
                    // An ErrorCodeException keeps its own code, and any other exception reports
                    // CoreErrorCode.GeneralError.
                    status.ErrorCode = (ex as ErrorCodeException)?.ErrorCode ?? (int)CoreErrorCode.GeneralError;
                    status.ErrorMsg = ex.Message;
                    // The wrapper also carries the exception's inner exceptions.
                    status.Error = new JsonExceptionWrapper(ex);
                }
                // Exactly one status per item is added, in input order, whether the item failed or
                // not.
                result.Add(status);
            }
            return result;
        }

        /// <summary>
        /// The template of a bulk request for one of its instance names.
        /// </summary>
        private static SQLInstanceAdd ForName(SQLInstanceAdd template, string name)
        {
            // A null template starts from a new SQLInstanceAdd, and the name goes into the
            // SQLServerName of the clone.
            SQLInstanceAdd instance = (template ?? new SQLInstanceAdd()).Clone();
            instance.SQLServerName = name;
            return instance;
        }

        /// <summary>
        /// The managed instances that pass the filters' names, locations, owners, versions and
        /// tags (CoreServices' tag members).
        /// </summary>
        private static List<InstanceViewInstance> FilterInstances(WebInstanceFilters filters)
        {
            // An empty filter list lets every value pass. Values compare ignoring case, and
            // versions compare in their display form from SqlServerVersion.ToDisplayVersion.
            IEnumerable<InstanceViewInstance> instances = RepositoryManager.p_GetInstanceViewInstances()
                .Where(i => Matches(filters.FilterInstanceNames, i.Name) && Matches(filters.FilterLocations, i.Location) &&
                            Matches(filters.FilterOwners, i.Owner) && Matches(filters.FilterVersions, SqlServerVersion.ToDisplayVersion(i.SqlVersion)));
            if (!filters.FilterTags.IsNullOrEmpty())
            {
                // Tag members are unified ids, so each repository id is converted before the
                // lookup. A null member list counts as empty, which then lets no instance through
                // once tags are filtered.
                var tagged = new HashSet<int>((EvbeRen.GetTagMembers() ?? new TagMembersList()).Where(t => Matches(filters.FilterTags, t.Name)).SelectMany(t => t.Instances));
                instances = instances.Where(i => tagged.Contains(InstanceManager.GetUnifiedInstanceID(i.ID)));
            }
            // Materialized here, so the filter chain runs once.
            return instances.ToList();
        }

        private static bool Matches(List<string> filter, string value)
        {
            // A filtered value must appear in the list ignoring case: ["Prod"] matches "prod", and
            // a null value matches only a listed empty string.
            return filter.IsNullOrEmpty() || filter.Contains(value ?? string.Empty, StringComparer.OrdinalIgnoreCase);
        }

        private static int CurrentVersion()
        {
            // Tells the versions apart by the contract name of the endpoint serving the call,
            // which gives 1 outside an operation context.
            return OperationContext.Current?.EndpointDispatcher?.ContractName == typeof(IWebService2).Name ? 2 : 1;
        }

        /// <summary>
        /// The WADL of the API version: a resource per UriTemplate path with a method per
        /// operation, its query parameters and whether it takes a JSON body.
        /// </summary>
        private static string BuildWadl(int version)
        {
            XNamespace wadl = "http://wadl.dev.java.net/2009/02";
            var resources = new XElement(wadl + "resources", new XAttribute("base", string.Format("{0}/v{1}/", CoreSettings.BaseUrl, version)));
            // Methods come from the contract and all of its bases, and those without
            // WebInvokeAttribute are skipped.
            foreach (MethodInfo m in GetPublicInterfaces(version).SelectMany(t => t.GetMethods()))
            {
                WebInvokeAttribute wia = m.GetCustomAttribute<WebInvokeAttribute>();
                if (wia == null)
                {
                    continue;
                }
                string path = SoapUIHelper.RemoveUriTemplateParms(wia.UriTemplate);
                // Operations whose paths are equal once template parameters are removed share one
                // resource element, each as its own method.
                XElement resource = resources.Elements(wadl + "resource").FirstOrDefault(r => (string)r.Attribute("path") == path);
                if (resource == null)
                {
                    resources.Add(resource = new XElement(wadl + "resource", new XAttribute("path", path)));
                }
                var request = new XElement(wadl + "request");
                if (wia.UriTemplate.Contains('?'))
                {
                    // Each name=value pair of the query string becomes a string query param named
                    // by the part before "=". For example,
                    // "x?instance_id={instance_id}&count={count}" gives params instance_id and
                    // count.
                    foreach (string pair in wia.UriTemplate.Substring(wia.UriTemplate.IndexOf('?') + 1).Split('&'))
                    {
                        request.Add(new XElement(wadl + "param", new XAttribute("name", pair.Split('=')[0]), new XAttribute("style", "query"), new XAttribute("type", "xs:string")));
                    }
                }
                // A parameter the template does not bind comes in the body.
                if (m.GetParameters().Any(p => wia.UriTemplate.IndexOf("{" + p.Name + "}", StringComparison.OrdinalIgnoreCase) < 0))
                {
                    request.Add(new XElement(wadl + "representation", new XAttribute("mediaType", "application/json")));
                }
                // The method element is named by the HTTP verb and has the C# method name as its
                // id, and every response is declared as JSON.
                resource.Add(new XElement(wadl + "method", new XAttribute("name", wia.Method), new XAttribute("id", m.Name), request,
                    new XElement(wadl + "response", new XElement(wadl + "representation", new XAttribute("mediaType", "application/json")))));
            }
            // The xs prefix is declared on the root, so the "xs:string" types written above
            // resolve.
            return new XDocument(new XElement(wadl + "application", new XAttribute(XNamespace.Xmlns + "xs", "http://www.w3.org/2001/XMLSchema"), resources)).ToString();
        }

        /// <summary>
        /// Writes the value of an application setting into the program's .config file, where the
        /// next start reads it.
        /// </summary>
        private static void SaveSetting(string name, string value)
        {
            // Opens the configuration of the executable itself, not a per-user file. The section
            // name must match the generated Settings class.
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var section = (ClientSettingsSection)config.GetSectionGroup("applicationSettings").Sections["Melretro.SQLelements.Service.Properties.Settings"];
            // Only the stored XML text of the setting changes, and Save writes it to the file.
            section.Settings.Get(name).Value.ValueXml.InnerText = value;
            config.Save();
            // Reload makes Properties.Settings.Default read the saved values again.
            Properties.Settings.Default.Reload();
        }

        #endregion

        #region ISQLInstanceManager

        public SQLInstance AddSQLInstance(SQLInstanceAdd instance)
        {
            using (_logX.InfoCall("AddSQLInstance"))
            {
                // The connection is validated unless SkipValidation.IsTrue() holds.
                Instance registered = InstanceManager.RegisterInstance(instance.ToInstance(), !instance.SkipValidation.IsTrue());
                // Tags are set by the registered name. The registered count is updated, and then
                // the scheduler runs jobs for the new instance, which needs the stored Instance.
                EvbeRen.SetInstanceTags(registered.Name, instance.Tags);
                LicenseManager.UpdateRegisteredInstanceCount();
                _scheduler.RunJobsOutOfBoundsForInstance(registered);
                return new SQLInstance(registered);
            }
        }

        public SQLInstanceConnectionStatusCollection BulkAddSQLInstances(BulkSQLInstanceAdd instances)
        {
            // Each name goes through AddSQLInstance with its own copy of the template, so every
            // item is validated, tagged, counted and scheduled as a single add would be.
            return GetConnectionStatuses(instances.InstanceNames, n => n, n => AddSQLInstance(ForName(instances.InstanceTemplate, n)));
        }

        public SQLInstanceConnectionStatusCollection BulkRemoveSQLInstances(BulkSQLInstanceRemove instances)
        {
            return GetConnectionStatuses(instances.InstanceNames, n => n, n =>
            {
                // The instance is read before removal, so the status still carries its id and
                // name. A failure in either step marks only this name as failed.
                SQLInstance instance = GetSQLInstance(n);
                RemoveSQLInstance(n);
                return instance;
            });
        }

        public SQLInstanceConnectionStatusCollection BulkRestoreSQLInstances(BulkSQLInstanceRemove instances)
        {
            return GetConnectionStatuses(instances.InstanceNames, n => n, n =>
            {
                // Restored first and then read, so the status shows the restored instance.
                RestoreSQLInstance(n);
                return GetSQLInstance(n);
            });
        }

        /// <summary>
        /// Gives each named instance the template's credentials, owner, location, comments and
        /// tags.
        /// </summary>
        public SQLInstanceConnectionStatusCollection BulkUpdateSQLInstances(BulkSQLInstanceAdd instances)
        {
            return GetConnectionStatuses(instances.InstanceNames, n => n, n =>
            {
                // The template is converted only to borrow its converted credentials and fields.
                // The stored instance, loaded by name, keeps everything else.
                Instance settings = ForName(instances.InstanceTemplate, n).ToInstance();
                Instance instance = GetInstance(n);
                instance.SqlAuthToken = settings.SqlAuthToken;
                instance.WmiAuthToken = settings.WmiAuthToken;
                instance.UseOleForWmi = settings.UseOleForWmi;
                instance.Owner = settings.Owner;
                instance.Location = settings.Location;
                instance.Comments = settings.Comments;
                Instance updated = InstanceManager.UpdateInstance(instance);
                // Tags come straight from the template, and a null template passes null tags.
                EvbeRen.SetInstanceTags(updated.Name, instances.InstanceTemplate?.Tags);
                return new SQLInstance(updated);
            });
        }

        public SQLInstanceConnectionStatusCollection BulkValidateSQLInstanceConnections(BulkSQLInstanceAdd instances)
        {
            return GetConnectionStatuses(instances.InstanceNames, n => n, n => ValidateSQLInstanceConnection(ForName(instances.InstanceTemplate, n)));
        }

        public SQLInstanceConnectionStatusCollection BulkEnableSQLInstances(BulkEnableSQLInstance instances)
        {
            return GetConnectionStatuses(instances.InstanceNames, n => n, n =>
            {
                // Enable is passed in its string form, which EnableSQLInstance parses with
                // ParseFlag.
                EnableSQLInstance(n, instances.Enable.ToString());
                return GetSQLInstance(n);
            });
        }

        public SQLInstance ValidateSQLInstanceConnection(SQLInstance instance)
        {
            return new SQLInstance(InstanceManager.ValidateInstanceConnection(instance.ToInstance()));
        }

        public SQLInstanceConnectionStatusCollection ValidateSQLInstanceConnections(SQLInstanceCollection instances)
        {
            // Unlike the bulk calls, each item is a full SQLInstance, and its reported name is its
            // SQLServerName.
            return GetConnectionStatuses(instances, i => i.SQLServerName, ValidateSQLInstanceConnection);
        }

        public SQLInstanceCounts GetSQLInstanceCounts()
        {
            return new SQLInstanceCounts(RepositoryManager.p_GetInstanceCounts());
        }

        public SQLInstanceCollection GetAllSQLInstances()
        {
            return new SQLInstanceCollection(RepositoryManager.p_GetAllInstances());
        }

        /// <summary>
        /// Filters the full list in memory, removed and unregistered instances included, which the
        /// callers below select on.
        /// </summary>
        private static SQLInstanceCollection GetSQLInstances(Func<Instance, bool> select)
        {
            var instances = new InstanceCollection();
            instances.AddRange(RepositoryManager.p_GetAllInstances().Where(select));
            return new SQLInstanceCollection(instances);
        }

        public SQLInstanceCollection GetRegisteredSQLInstances()
        {
            // The three lists split all instances by state: registered and live, unregistered and
            // live, and removed whatever their registration.
            return GetSQLInstances(i => i.IsRegistered && !i.Deleted);
        }

        public SQLInstanceCollection GetUnregisteredSQLInstances()
        {
            return GetSQLInstances(i => !i.IsRegistered && !i.Deleted);
        }

        public SQLInstanceCollection GetRemovedSQLInstances()
        {
            return GetSQLInstances(i => i.Deleted);
        }

        public SQLInstanceCollection GetAllSQLInstancesByOwner(string owner)
        {
            // Compares ignoring case with null taken as empty, so an owner of null or "" returns
            // the instances that have no owner.
            return GetSQLInstances(i => string.Equals(i.Owner ?? string.Empty, owner ?? string.Empty, StringComparison.OrdinalIgnoreCase));
        }

        public SQLInstanceCollection GetAllSQLInstancesByLocation(string location)
        {
            return GetSQLInstances(i => string.Equals(i.Location ?? string.Empty, location ?? string.Empty, StringComparison.OrdinalIgnoreCase));
        }

        public SQLInstanceHostCollection GetInstanceHosts(string instance_id)
        {
            return new SQLInstanceHostCollection(RepositoryManager.p_GetInstanceHosts(ProductID(instance_id)));
        }

        public SQLInstanceVolumeCollection GetInstanceVolumes(string instance_id)
        {
            return new SQLInstanceVolumeCollection(RepositoryManager.p_GetVolumes(ProductID(instance_id)));
        }

        public SQLInstanceMountPointCollection GetInstanceMountPoints(string instance_id)
        {
            return new SQLInstanceMountPointCollection(RepositoryManager.p_GetMountPoints(ProductID(instance_id)));
        }

        public WeightedTags GetInstanceTags(string instance_id)
        {
            // Tags are looked up by the instance's name, not its id.
            return EvbeRen.GetApplicationInstanceTags(GetInstance(instance_id).Name);
        }

        public SQLInstance GetSQLInstance(string instance_id)
        {
            return new SQLInstance(GetInstance(instance_id));
        }

        public SQLInstance UpdateSQLInstance(SQLInstanceWithTags instance)
        {
            using (_logX.InfoCall("UpdateSQLInstance"))
            {
                Instance updated = InstanceManager.UpdateInstance(instance.ToInstance());
                EvbeRen.SetInstanceTags(updated.Name, instance.Tags);
                return new SQLInstance(updated);
            }
        }

        public void RemoveSQLInstance(string instance_id)
        {
            using (_logX.InfoCall("RemoveSQLInstance"))
            {
                InstanceManager.RemoveInstance(ProductID(instance_id));
                LicenseManager.UpdateRegisteredInstanceCount();
            }
        }

        public void RestoreSQLInstance(string instance_id)
        {
            using (_logX.InfoCall("RestoreSQLInstance"))
            {
                InstanceManager.RestoreInstance(ProductID(instance_id));
                LicenseManager.UpdateRegisteredInstanceCount();
            }
        }

        public void EnableSQLInstance(string instance_id, string isenabled)
        {
            Instance instance = GetInstance(instance_id);
            // ParseFlag runs before UpdateInstance, so an invalid value changes nothing.
            instance.Enabled = ParseFlag(isenabled);
            InstanceManager.UpdateInstance(instance);
        }

        public SQLInstanceOverview GetInstanceOverview(string instance_id)
        {
            return new SQLInstanceOverview(GetInstance(instance_id));
        }

        public SQLInstanceRecommendationCollection GetInstanceRecommendations(string instance_id, bool include_cleared_alerts)
        {
            var result = new SQLInstanceRecommendationCollection();
            foreach (Alert alert in RepositoryManager.p_GetInstanceRecommendations(ProductID(instance_id), include_cleared_alerts))
            {
                // Each alert is paired with its definition, looked up in AlertManager.Default by
                // the alert's metric.
                result.Add(new SQLInstanceRecommendation(alert, AlertManager.Default[alert.Metric]));
            }
            return result;
        }

        public SQLInstanceConfigurationCollection GetInstanceConfigurations(string instance_id)
        {
            return new SQLInstanceConfigurationCollection(RepositoryManager.p_GetInstanceConfigurations(ProductID(instance_id)));
        }

        /// <summary>
        /// The instance is removed as RemoveSQLInstance removes one, which also tells CoreServices
        /// that it is no longer managed.
        /// </summary>
        public void UnregisterSQLInstance(string instance_id)
        {
            RemoveSQLInstance(instance_id);
        }

        public WebDashboardInstanceCollection GetDashboardInstances()
        {
            return new WebDashboardInstanceCollection(RepositoryManager.p_GetDashboardInstances());
        }

        public WebValueCollection GetSQLInstanceNames()
        {
            // Unlike locations and owners, names are listed whether or not the instance is
            // enabled.
            return ToWebValues(RepositoryManager.p_GetInstanceViewInstances().Select(i => i.Name));
        }

        public WebValueCollection GetSQLInstanceLocations(string include_disabled)
        {
            // Leaving include_disabled out counts only enabled instances.
            bool disabled = IsSet(include_disabled);
            return ToWebValues(RepositoryManager.p_GetInstanceViewInstances().Where(i => disabled || i.Enabled).Select(i => i.Location));
        }

        public WebValueCollection GetSQLInstanceOwners(string include_disabled)
        {
            bool disabled = IsSet(include_disabled);
            return ToWebValues(RepositoryManager.p_GetInstanceViewInstances().Where(i => disabled || i.Enabled).Select(i => i.Owner));
        }

        /// <summary>
        /// The versions of the managed instances (unless managed=false), and of the discovered and
        /// the removed ones when asked.
        /// </summary>
        public WebValueCollection GetSQLInstanceVersions(string include_disabled, string include_managed, string include_discovered, string include_ignored)
        {
            bool disabled = IsSet(include_disabled);
            var versions = new List<string>();
            // A missing include_managed counts as true, while the other flags default to false.
            if (string.IsNullOrEmpty(include_managed) || ParseFlag(include_managed))
            {
                versions.AddRange(RepositoryManager.p_GetInstanceViewInstances().Where(i => disabled || i.Enabled).Select(i => i.SqlVersion));
            }
            bool discovered = IsSet(include_discovered);
            bool ignored = IsSet(include_ignored);
            if (discovered || ignored)
            {
                // A removed instance counts only with ignored, and a live one only with discovered
                // and only when unregistered. So discovered=true alone adds the live unregistered
                // instances.
                versions.AddRange(RepositoryManager.p_GetAllInstances().Where(i => i.Deleted ? ignored : discovered && !i.IsRegistered).Select(i => i.SqlVersion));
            }
            // Versions are converted to display form before the distinct, so two raw versions with
            // the same display form are listed once.
            return ToWebValues(versions.Select(SqlServerVersion.ToDisplayVersion));
        }

        public WebServer GetActiveInstanceHostServer(string instance_id)
        {
            return new WebServer(RepositoryManager.p_GetActiveInstanceHostServer(ProductID(instance_id)));
        }

        #endregion

        #region ISQLDatabaseManager

        public SQLDatabaseCollection GetDatabasesByInstance(string instance_id)
        {
            return new SQLDatabaseCollection(RepositoryManager.p_GetDatabases(ProductID(instance_id)));
        }

        public SQLDatabaseFileCollection GetDatabaseFilesByInstance(string instance_id)
        {
            return new SQLDatabaseFileCollection(RepositoryManager.p_GetDatabaseFilesByInstance(ProductID(instance_id)));
        }

        public SQLDatabaseFileCollection GetDatabaseFiles(int database_id)
        {
            return new SQLDatabaseFileCollection(RepositoryManager.p_GetDatabaseFiles(database_id));
        }

        /// <summary>
        /// The top databases of the instance, or of all instances when none is given (as for the
        /// two below).
        /// </summary>
        public SQLDatabaseCollection GetTopDatabasesBySize(string instance_id, int count)
        {
            int? id = OptionalProductID(instance_id);
            // An instance_id of "0" or none calls the all-instances query with the same count.
            return new SQLDatabaseCollection(id.HasValue ? RepositoryManager.p_GetTopDatabasesBySizeForInstance(id.Value, count) : RepositoryManager.p_GetTopDatabasesBySize(count));
        }

        public SQLDatabaseCollection GetTopDatabasesByActivity(string instance_id, int count)
        {
            int? id = OptionalProductID(instance_id);
            return new SQLDatabaseCollection(id.HasValue ? RepositoryManager.p_GetTopDatabasesByActivityForInstance(id.Value, count) : RepositoryManager.p_GetTopDatabasesByActivity(count));
        }

        public SQLDatabaseCollection GetTopDatabasesByGrowth(string instance_id, int count)
        {
            int? id = OptionalProductID(instance_id);
            return new SQLDatabaseCollection(id.HasValue ? RepositoryManager.p_GetTopDatabasesByGrowthForInstance(id.Value, count) : RepositoryManager.p_GetTopDatabasesByGrowth(count));
        }

        public WebSingleInstanceViewDatabaseCollection GetDatabasesForSingleInstanceView(string instance_id)
        {
            return new WebSingleInstanceViewDatabaseCollection(RepositoryManager.p_GetDatabasesForSingleInstanceView(ProductID(instance_id)));
        }

        /// <summary>
        /// The database with its files; the data and log sizes are those of its files.
        /// </summary>
        public WebDatabaseDetails GetDatabaseDetails(int database_id)
        {
            Database database = RepositoryManager.p_GetDatabase(database_id);
            if (database == null)
            {
                // A missing database is reported as CoreErrorCode.FailedToFindDatabase.
                throw new CoreException(CoreErrorCode.FailedToFindDatabase, string.Format("Failed to find database {0}.", database_id));
            }
            DatabaseFileCollection files = RepositoryManager.p_GetDatabaseFiles(database_id);
            // Every file type other than Log counts as data: files of 100 MB and 50 MB data and 30
            // MB log give DataSizeMB 150 and LogSizeMB 30. InstanceEnabled is false when the
            // owning instance is not found.
            return new WebDatabaseDetails
            {
                Database = new SQLDatabase(database),
                DatabaseFiles = new SQLDatabaseFileCollection(files),
                DataSizeMB = files.Where(f => f.DatabaseFileType != DatabaseFileType.Log).Sum(f => f.SizeMB),
                LogSizeMB = files.Where(f => f.DatabaseFileType == DatabaseFileType.Log).Sum(f => f.SizeMB),
                InstanceEnabled = RepositoryManager.p_GetInstanceByID(database.InstanceID)?.Enabled ?? false
            };
        }

        public void EnableDatabase(int database_id, string isEnabled)
        {
            // The flag is parsed before the repository call, so an invalid value leaves the
            // database as it was.
            RepositoryManager.p_EnableDatabase(database_id, ParseFlag(isEnabled));
        }

        #endregion

        #region IScheduler

        public SchedulerStatusInfo GetStatus()
        {
            return new SchedulerStatusInfo
            {
                Status = _scheduler.StatusMessage,
                LastErrorMessage = _scheduler.LastErrorMessage,
                RepositoryConnectionStatus = RepositoryManager.RepositoryConnectionStatus.GetDescription()
            };
        }

        /// <summary>
        /// The discovery scans take the ids of their ranges (or domains) from the body; every other
        /// job runs for the instance, or for none when none is given.
        /// </summary>
        public void RunJob(string instance_id, string job, int[] rangesIds)
        {
            using (_logX.InfoCall("RunJob"))
            {
                // Job names parse ignoring case, so "instanceavailability" gives
                // JobType.InstanceAvailability, and an unknown name throws from Enum.Parse.
                var jobType = (JobType)Enum.Parse(typeof(JobType), job, true);
                if (jobType == JobType.DiscoverInstancesNetworkScan || jobType == JobType.DiscoverInstancesActiveDirectory)
                {
                    // Both discovery types go to the discovery runner with the body's ids, and
                    // instance_id is not used.
                    _scheduler.RunDiscoverInstancesNetworkScanJob(jobType, rangesIds);
                }
                else
                {
                    // When no instance is given (null, "" or "0"), the scheduler receives 0.
                    _scheduler.RunJobOutOfBounds(OptionalProductID(instance_id) ?? 0, jobType);
                }
            }
        }

        public List<string> GetRunningJobs()
        {
            return _scheduler.GetRunningJobs();
        }

        #endregion

        #region IAlertManager

        public AlertMetaDataCollection GetAlertMetaData(int metric_id, bool include_template)
        {
            // A metric_id of 0 asks for every metric.
            return RepositoryManager.p_GetAlertMetaData(OptionalID(metric_id), include_template);
        }

        public void SetAlertEnabled(int metric_id)
        {
            AlertManager.Default.SetAlertEnabled((AlertMetrics)metric_id, true);
        }

        public void SetAlertDisabled(int metric_id)
        {
            AlertManager.Default.SetAlertEnabled((AlertMetrics)metric_id, false);
        }

        public AlertThresholdCollection GetAlertThresholds(int metric_id, string instance_id, int database_id, int resource_id, string resource_type)
        {
            // Each numeric filter uses 0 for none, and so does an instance_id of "0" or empty.
            // resource_type is passed as given.
            return RepositoryManager.p_GetAlertThresholds(OptionalID(metric_id), OptionalProductID(instance_id), OptionalID(database_id), OptionalID(resource_id), resource_type);
        }

        public AlertSubscriptionCollection GetAlertSubscription(string user_id)
        {
            // An empty user_id asks for every user, and a value that is not a number throws from
            // int.Parse.
            return new AlertSubscriptionCollection(RepositoryManager.p_GetAlertSubscriptions(string.IsNullOrEmpty(user_id) ? (int?)null : int.Parse(user_id)).Select(s => (AlertSubscription)s));
        }

        public void SetAlertSubscription(AlertSubscription settings)
        {
            RepositoryManager.p_InsertUpdateAlertSubscriptions((UserAlertSubscription)settings);
        }

        public void ClearAlerts(IdCollection alertIds)
        {
            // The ids go unchanged to AlertManager.Default.
            AlertManager.Default.ClearAlerts(alertIds);
        }

        public void RefreshAlerts(IdCollection alertIds)
        {
            // Refresh data is read for the given ids and run through the scheduler.
            AlertManager.Default.RefreshAlerts(_scheduler, RepositoryManager.p_GetAlertRefreshData(alertIds));
        }

        /// <summary>
        /// Summary rows count the alerts of a metric and severity; detail rows are the alerts.
        /// </summary>
        public SQLActionItemCollection GetActionItemData(string instance_id, string type, string metric)
        {
            // A missing type means Summary; otherwise the type is parsed ignoring case.
            SQLActionItemType itemType = string.IsNullOrEmpty(type) ? SQLActionItemType.Summary : (SQLActionItemType)Enum.Parse(typeof(SQLActionItemType), type, true);
            var result = new SQLActionItemCollection();
            foreach (object[] row in RepositoryManager.p_GetRecommendations(OptionalProductID(instance_id), (int)itemType, string.IsNullOrEmpty(metric) ? (int?)null : int.Parse(metric)))
            {
                // Rows are told apart by length. A row of three values holds the metric, an int
                // count and the severity; any other row holds an alert and its definition.
                result.Add(row.Length == 3 ? new SQLActionItem((AlertMetrics)row[0], (Severity)(int)row[2], (int)row[1]) : new SQLActionItem((Alert)row[0], (AlertDefinition)row[1]));
            }
            return result;
        }

        /// <summary>
        /// The stored options, which the availability checks use.
        /// </summary>
        public AvailabilityCheckOptions GetAvailabilityCheckOptions()
        {
            // The stored values are read first, and the options object is built after that read.
            ProductConfig.ReadAvailabilitySettings();
            return new AvailabilityCheckOptions();
        }

        /// <summary>
        /// Stores the options and gives them to the availability checks, their interval to its job
        /// schedules.
        /// </summary>
        public void SetAvailabilityCheckOptions(AvailabilityCheckOptions options)
        {
            // Each assignment sets the CoreSettings value and yields it for storing, so an
            // interval of 5 sets CoreSettings.AvailabilityCheckInterval to 5 and stores 5 under
            // its key.
            ProductConfig.SetProductConfig_intVal(CoreSettings.Availability_CheckInterval_Key, CoreSettings.AvailabilityCheckInterval = options.AvailabilityCheckInterval);
            ProductConfig.SetProductConfig_intVal(CoreSettings.Availability_ConnectTimeout_Key, CoreSettings.AvailabilityCheckConnectTimeout = options.AvailabilityCheckConnectTimeout);
            ProductConfig.SetProductConfig_intVal(CoreSettings.Availability_DownAlertWaitTime_Key, CoreSettings.AvailabilityDownAlertWaitTime = options.AvailabilityDownAlertWaitTime);
            ProductConfig.SetProductConfig_intVal(CoreSettings.Availability_SlowAlertWaitTime_Key, CoreSettings.AvailabilitySlowAlertWaitTime = options.AvailabilitySlowAlertWaitTime);
            // Only the check interval also reschedules the InstanceAvailability job.
            JobScheduleManager.UpdateJobScheduleInterval(JobType.InstanceAvailability, options.AvailabilityCheckInterval);
        }

        #endregion

        #region IDataViews and IInstanceViews

        public SelectFilteredInstancesResult SelectFilteredInstances(WebInstanceFilters filters)
        {
            // A missing body is treated as empty filters.
            filters = filters ?? new WebInstanceFilters();
            List<int> ids = FilterInstances(filters).Select(i => i.ID).ToList();
            // With no matching ids the repository is not queried at all.
            InstanceSummaryCollection summaries = ids.Count == 0 ? new InstanceSummaryCollection() : RepositoryManager.p_GetInstanceSummaries(ids.ToDelimitedString(","));
            summaries.Sort(filters.GetSortResultsBy());
            // TotalNumberOfEntries counts all sorted summaries before Top, so a MaxCount of 10 out
            // of 40 gives 10 items and a total of 40.
            return new SelectFilteredInstancesResult { Instances = new WebInstanceSummaryCollection(Top(summaries, filters.MaxCount)), TotalNumberOfEntries = summaries.Count };
        }

        public SelectFilteredInstanceDatabasesResult SelectFilteredInstanceDatabases(WebInstanceFilters filters)
        {
            filters = filters ?? new WebInstanceFilters();
            List<int> ids = FilterInstances(filters).Select(i => i.ID).ToList();
            if (ids.Count == 0)
            {
                return new SelectFilteredInstanceDatabasesResult { Databases = new WebDatabaseSummaryCollection() };
            }
            // A MaxCount of 0 or less becomes int.MaxValue for the repository queries, which means
            // no limit.
            int count = filters.MaxCount > 0 ? filters.MaxCount : int.MaxValue;
            DatabaseSummaryCollection databases;
            // LogSize and Activity choose their own query, and every other sort order uses the
            // data size query.
            switch (filters.GetSortResultsBy())
            {
                case SortResultsBy.LogSize:
                    databases = RepositoryManager.p_GetDatabasesForInstancesByLogSize(count, ids);
                    break;
                case SortResultsBy.Activity:
                    databases = RepositoryManager.p_GetDatabasesForInstancesByActivity(count, ids);
                    break;
                default:
                    databases = RepositoryManager.p_GetDatabasesForInstancesByDataSize(count, ids);
                    break;
            }
            // The total comes from a separate count query over the same ids, so the limit does not
            // affect it.
            return new SelectFilteredInstanceDatabasesResult { Databases = new WebDatabaseSummaryCollection(databases), TotalNumberOfEntries = RepositoryManager.p_GetDatabaseCountForInstances(ids) };
        }

        /// <summary>
        /// The filtered instances' totals by their location (the default), owner, version or tag.
        /// </summary>
        public AggregateFilteredInstancesResult AggregateFilteredInstances(WebInstanceFilters filters)
        {
            filters = filters ?? new WebInstanceFilters();
            List<int> ids = FilterInstances(filters).Select(i => i.ID).ToList();
            InstanceSummaryCollection summaries = ids.Count == 0 ? new InstanceSummaryCollection() : RepositoryManager.p_GetInstanceSummaries(ids.ToDelimitedString(","));
            Func<InstanceSummary, IEnumerable<string>> groupsOf;
            // GroupBy is compared in lower case, and null, empty or an unknown value groups by
            // location.
            switch ((filters.GroupBy ?? string.Empty).ToLower())
            {
                case "owner":
                    groupsOf = s => new[] { s.Owner };
                    break;
                case "version":
                    groupsOf = s => new[] { s.SqlVersion };
                    break;
                case "tag":
                    TagMembersList tags = EvbeRen.GetTagMembers() ?? new TagMembersList();
                    // An instance counts once in each of its tags, and one with no tag falls into
                    // the empty group. Grouped by tag, the instance counts can therefore add up to
                    // more than the filtered total.
                    groupsOf = s =>
                    {
                        int id = InstanceManager.GetUnifiedInstanceID(s.ID);
                        return tags.Where(t => t.Instances != null && t.Instances.Contains(id)).Select(t => t.Name).DefaultIfEmpty(string.Empty);
                    };
                    break;
                default:
                    groupsOf = s => new[] { s.Location };
                    break;
            }
            // Null group names become empty, and groups match ignoring case, so "Lab" and "lab"
            // form one aggregate named after the first one seen. Sizes are summed as page counts
            // and converted by MathHelper.
            var aggregates = new WebInstanceAggregateCollection(summaries
                .SelectMany(s => groupsOf(s).Select(g => new { Group = g ?? string.Empty, Summary = s }))
                .GroupBy(x => x.Group, x => x.Summary, StringComparer.OrdinalIgnoreCase)
                .Select(g => new WebInstanceAggregate
                {
                    Name = g.Key,
                    InstanceCount = g.Count(),
                    DatabaseCount = g.Sum(s => s.DatabaseCount),
                    DisabledDatabaseCount = g.Sum(s => s.DisabledDatabaseCount),
                    TotalDatabaseSizeBytes = MathHelper.PageCountToBytes(g.Sum(s => s.TotalDataPageCount + s.TotalLogPageCount)),
                    TotalDataSizeBytes = MathHelper.PageCountToBytes(g.Sum(s => s.TotalDataPageCount)),
                    TotalLogSizeBytes = MathHelper.PageCountToBytes(g.Sum(s => s.TotalLogPageCount)),
                    TotalDatabaseSizeMB = MathHelper.PageCountToMB(g.Sum(s => s.TotalDataPageCount + s.TotalLogPageCount)),
                    TotalDataSizeMB = MathHelper.PageCountToMB(g.Sum(s => s.TotalDataPageCount)),
                    TotalLogSizeMB = MathHelper.PageCountToMB(g.Sum(s => s.TotalLogPageCount)),
                    TotalTransactions = g.Sum(s => s.Transactions),
                    TotalTransactionsPerSec = g.Sum(s => s.TransactionsPerSec)
                }));
            // Sorted first, so Top keeps the leading aggregates, while the total still counts them
            // all.
            aggregates.Sort(filters.GetSortResultsBy());
            return new AggregateFilteredInstancesResult { Aggregates = new WebInstanceAggregateCollection(Top(aggregates, filters.MaxCount)), TotalNumberOfEntries = aggregates.Count };
        }

        /// <summary>
        /// managed (and licenseinfo, the instances the licence counts): the filtered managed
        /// instances; discovered and ignored: the unregistered and the removed instances.
        /// </summary>
        public WebInstanceViewInstanceCollection FilteredSQLInstanceView(WebInstanceFilters filters, string viewName)
        {
            filters = filters ?? new WebInstanceFilters();
            // A null view name means managed, and names are compared in lower case.
            switch ((viewName ?? "managed").ToLower())
            {
                case "managed":
                case "licenseinfo":
                    return new WebInstanceViewInstanceCollection(FilterInstances(filters).Select(i => new WebInstanceViewInstance(i)));
                case "discovered":
                case "ignored":
                    // viewName is not null here, because a null took the managed case.
                    bool removed = viewName.Equals("ignored", StringComparison.OrdinalIgnoreCase);
                    // Only the instance name filter applies to these two views.
                    return new WebInstanceViewInstanceCollection(RepositoryManager.p_GetAllInstances()
                        .Where(i => (removed ? i.Deleted : !i.Deleted && !i.IsRegistered) && Matches(filters.FilterInstanceNames, i.Name))
                        .Select(i => new WebInstanceViewInstance(new SQLInstance(i))));
                default:
                    throw new ArgumentException(string.Format("Unknown view '{0}'.", viewName), "viewName");
            }
        }

        #endregion

        #region IServerManager

        public WebServerCollection GetServers()
        {
            return new WebServerCollection(RepositoryManager.p_GetServers());
        }

        /// <summary>
        /// The server by its id, else by the id of an instance host, else the active host of the
        /// instance.
        /// </summary>
        public WebServerDetails GetServerDetails(string server_id, string host_id, string instance_id)
        {
            // The first id given wins: server_id, then host_id, then instance_id. The first two
            // must parse as ints, and with neither given instance_id must name an instance.
            Server server = !string.IsNullOrEmpty(server_id) ? RepositoryManager.p_GetServer(int.Parse(server_id))
                : !string.IsNullOrEmpty(host_id) ? RepositoryManager.p_GetServerByHostID(int.Parse(host_id))
                : RepositoryManager.p_GetActiveInstanceHostServer(ProductID(instance_id));
            if (server == null)
            {
                throw new ArgumentException("No server was found for the given ids.");
            }
            // Every part is read by server.ID, and the volumes also take the server name.
            return new WebServerDetails
            {
                Server = new WebServer(server),
                ServerConfiguration = new WebServerConfiguration(RepositoryManager.p_GetServerConfiguration(server.ID)),
                Instances = new SQLInstanceWithHostNamesCollection(RepositoryManager.p_GetInstancesByServerID(server.ID)),
                Volumes = new SQLInstanceVolumeCollection(RepositoryManager.p_GetVolumesByServerID(server.ID, server.Name)),
                NetworkAdapterCount = RepositoryManager.p_GetNetworkAdapters(server.ID).Count
            };
        }

        #endregion

        #region ILicenseManager

        public LicenseDetails GetLicenseDetails()
        {
            return new LicenseDetails(LicenseManager.CurrentLicense);
        }

        public LicenseDetails SetLicense(string license_key)
        {
            return new LicenseDetails(LicenseManager.AddLicenseKey(license_key));
        }

        public LicenseDetails DecodeLicense(string license_key)
        {
            return new LicenseDetails(LicenseManager.GetLicenseSummary(license_key));
        }

        #endregion

        #region IConfigurationManager

        public DiscoveryConfiguration GetDiscoveryConfiguration()
        {
            // Both schedules, the ranges and the ports come from one repository call.
            RepositoryManager.p_GetDiscoverConfiguration(out JobSchedule browser, out JobSchedule network, out var ranges, out var ports);
            return new DiscoveryConfiguration(browser, network, ranges, ports);
        }

        public void SetDiscoveryConfiguration(SetDiscoveryConfiguration newConfiguration)
        {
            // The schedule days are cast to DaysOfWeek, and the probe flags and ports are passed
            // as given.
            RepositoryManager.p_SetDiscoverConfiguration(
                (DaysOfWeek)newConfiguration.BrowserJobSchedule.Days, newConfiguration.BrowserJobSchedule.RunAt,
                (DaysOfWeek)newConfiguration.NetworkJobSchedule.Days, newConfiguration.NetworkJobSchedule.RunAt,
                newConfiguration.UdpProbeEnabled, newConfiguration.TcpProbeEnabled, newConfiguration.WmiProbeEnabled,
                newConfiguration.RegistryProbeEnabled, newConfiguration.ScmProbeEnabled, newConfiguration.Ports);
        }

        public DiscoveryIpRange[] GetDiscoveryIpRanges(string enabled)
        {
            // Leaving enabled out returns every range. Otherwise ParseFlag runs for each range, so
            // an invalid value throws only when at least one range exists.
            return RepositoryManager.p_GetDiscoverIpRanges().Where(r => string.IsNullOrEmpty(enabled) || r.Enabled == ParseFlag(enabled)).Select(r => new DiscoveryIpRange(r)).ToArray();
        }

        public DiscoveryIpRange InsertDiscoveryIpRange(DiscoveryIpRange newConfiguration)
        {
            // The id the repository assigns is set on the request object, which is then returned.
            newConfiguration.Id = RepositoryManager.p_InsertDiscoverIpRange(newConfiguration.GetWrappedObject());
            return newConfiguration;
        }

        public void UpdateDiscoveryIpRange(DiscoveryIpRange newConfiguration)
        {
            RepositoryManager.p_UpdateDiscoverIpRange(newConfiguration.GetWrappedObject());
        }

        public void DeleteDiscoveryIpRanges(int[] rangeid)
        {
            RepositoryManager.p_DeleteDiscoverIpRanges(rangeid);
        }

        public DiscoveryDomain[] GetDiscoveryDomains(string enabled)
        {
            return RepositoryManager.p_GetDomains().Where(d => string.IsNullOrEmpty(enabled) || d.Enabled == ParseFlag(enabled)).Select(d => new DiscoveryDomain(d)).ToArray();
        }

        public DiscoveryDomain InsertDiscoveryDomain(DiscoveryDomain newDomain)
        {
            // Insert and update share one repository call; its result becomes the new id on insert
            // and is ignored on update.
            newDomain.Id = RepositoryManager.p_InsertUpdateDiscoverDomain(newDomain.GetWrappedObject());
            return newDomain;
        }

        public void UpdateDiscoveryDomain(DiscoveryDomain newDomain)
        {
            RepositoryManager.p_InsertUpdateDiscoverDomain(newDomain.GetWrappedObject());
        }

        public void DeleteDiscoveryDomains(int[] domainids)
        {
            RepositoryManager.p_DeleteDiscoverDomains(domainids);
        }

        #endregion

        #region IWebService1

        /// <summary>
        /// Collects the garbage of the process now, logging the managed heap before and after.
        /// </summary>
        public void ForceCleanup()
        {
            using (_logX.InfoCall("ForceCleanup"))
            {
                long before = GC.GetTotalMemory(false);
                // Collects, waits for finalizers and collects again, so objects released by
                // finalizers are reclaimed too. GetTotalMemory(true) for the after figure also
                // waits for a collection.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                _logX.InfoFormat("ForceCleanup: managed heap {0:#,0} bytes before, {1:#,0} bytes after", before, GC.GetTotalMemory(true));
            }
        }

        /// <summary>
        /// Logs the process's memory, threads and running jobs, and the environment.
        /// </summary>
        public void LogProcessInfo()
        {
            using (_logX.InfoCall("LogProcessInfo"))
            {
                // The Process object is disposed once its values are logged.
                using (Process process = Process.GetCurrentProcess())
                {
                    _logX.InfoFormat("Process {0} ({1}): started {2}, processor time {3}, working set {4:#,0} bytes, private memory {5:#,0} bytes, managed heap {6:#,0} bytes, threads {7}, handles {8}",
                        process.ProcessName, process.Id, process.StartTime, process.TotalProcessorTime, process.WorkingSet64, process.PrivateMemorySize64,
                        GC.GetTotalMemory(false), process.Threads.Count, process.HandleCount);
                }
                foreach (string job in _scheduler.GetRunningJobs())
                {
                    _logX.Info("Running job: ", job);
                }
                EnvironmentInfoLogger.Log();
            }
        }

        public string GetVersion()
        {
            // The version of the assembly that holds this class.
            return GetType().Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Whether the service can run: it cannot while its repository is not ready, and then says
        /// why (as CoreServices does).
        /// </summary>
        public GetServiceStatusResponse GetServiceStatus()
        {
            // CanRun starts as true and stays true only when the repository reports Initialized.
            var response = new GetServiceStatusResponse { Version = GetVersion(), CanRun = true, ServiceStatuses = new List<ServiceStatus>() };
            Exception error = null;
            try
            {
                // Opening and closing a connection serves as a probe, and its exception is kept
                // for the status entry.
                using (RepositoryManager.OpenConnection())
                {
                }
            }
            catch (Exception ex)
            {
                error = ex;
                ExceptionLogger.Log(_logX, "GetServiceStatus() Repository Exception!", ex);
            }
            ServiceState state;
            switch (RepositoryManager.RepositoryConnectionStatus)
            {
                case RepositoryConnectionStatus.Initialized:
                    // Initialized returns at once with no status entries, whatever the probe did.
                    return response;
                case RepositoryConnectionStatus.ServiceUpgradeFoundAndInitializing:
                    state = ServiceState.upgrading;
                    break;
                case RepositoryConnectionStatus.NotAuthorized:
                    state = ServiceState.unauthorized;
                    break;
                case RepositoryConnectionStatus.NotInitialized:
                    state = ServiceState.failed;
                    break;
                case RepositoryConnectionStatus.UpgradeFoundAndNonUpgradableService:
                    state = ServiceState.downgrade;
                    break;
                default:
                    // Any other repository status reads as the repository being unavailable.
                    state = ServiceState.repoUnavailable;
                    break;
            }
            response.ServiceStatuses.Add(new ServiceStatus(state, error));
            response.CanRun = false;
            return response;
        }

        public string GetCoreServicesBaseUrl()
        {
            return CoreSettings.CoreServicesBaseUrl;
        }

        /// <summary>
        /// Uses and keeps (in the program's settings) the new CoreServices address, and registers
        /// the service with it.
        /// </summary>
        public void SetCoreServicesBaseUrl(string url)
        {
            using (_logX.InfoCall("SetCoreServicesBaseUrl"))
            {
                // Only a well-formed absolute URI is accepted, so a relative path throws before
                // anything is saved.
                if (url == null || !Uri.IsWellFormedUriString(url, UriKind.Absolute))
                {
                    throw new ArgumentException(string.Format("'{0}' is not a URL.", url), "url");
                }
                // The address is saved first and then used. Registration runs on a background
                // thread, so the request does not wait for it.
                SaveSetting("CoreServicesBaseUrl", url);
                CoreSettings.CoreServicesBaseUrl = url;
                ThreadHelper.StartBackground("EvbeRen.AddApplication()", () => EvbeRen.TryAddApplication());
            }
        }

        /// <summary>
        /// The application's tags, with their weights; the empty tag counts the untagged instances.
        /// </summary>
        public WeightedTags GetTags(bool include_empty_tag)
        {
            WeightedTags tags = EvbeRen.GetApplicationTags() ?? new WeightedTags();
            if (include_empty_tag)
            {
                // The empty tag is appended after the application's own tags.
                tags.Add(new WeightedTag { Name = string.Empty, Weight = EvbeRen.GetInstanceWithNoTagsCount() });
            }
            return tags;
        }

        public bool IsEmailConfigured()
        {
            // The settings are read again on each call, so values stored by SetEmailConfiguration
            // are seen.
            ProductConfig.ReadEmailSettings();
            return EMailHelper.IsEMailConfigured(CoreSettings.emailSettings);
        }

        public EmailConfiguration GetEmailConfiguration()
        {
            ProductConfig.ReadEmailSettings();
            return new EmailConfiguration(CoreSettings.emailSettings);
        }

        public void SetEmailConfiguration(EmailConfiguration EmailConfiguration)
        {
            // CoreSettings is set first, because WriteEmailSettings stores what CoreSettings
            // holds.
            CoreSettings.emailSettings = EmailConfiguration.ToEmailSettings();
            ProductConfig.WriteEmailSettings();
        }

        public void SendTestEmail(EmailConfiguration EmailConfiguration)
        {
            // Sends with the request's settings rather than the stored ones, so a configuration
            // can be tried before it is saved.
            new EMailHelper(EmailConfiguration.ToEmailSettings()).SendEMail(CoreSettings.ProductName + " test email",
                string.Format("This is a test email from {0} on {1}.", CoreSettings.ProductName, Environment.MachineName));
        }

        /// <summary>
        /// CoreServices' news of a user: a changed user's address and subscription are kept for the
        /// alert mail; a deleted user's address and alert subscriptions are dropped.
        /// </summary>
        public void ReceiveChangeNotification(ChangeNotification notification)
        {
            using (_logX.InfoCall("ReceiveChangeNotification"))
            {
                // Only user notifications (resource type "U") are handled; null and every other
                // type are ignored.
                if (notification == null || notification.ResourceType != "U")
                {
                    return;
                }
                if (notification.ChangeType == ChangeType.Delete)
                {
                    // The repository row goes first and then the cached subscriptions of that user
                    // id.
                    RepositoryManager.p_DeleteUserSettings(notification.ResourceId);
                    AlertManager.Default.DeleteCachedAlertSubscriptions(notification.ResourceId);
                }
                else if (notification.ChangedObject is User user)
                {
                    RepositoryManager.p_InsertUpdateUserSettings((UserSettings)user);
                    // A user who never chose is subscribed by default, as the repository answers.
                    foreach (UserAlertSubscription subscription in RepositoryManager.p_GetAlertSubscriptions(user.Id))
                    {
                        // Each of the user's subscriptions is put into the cache that
                        // AlertManager.Default keeps.
                        AlertManager.Default.CacheAlertSubscriptions(subscription);
                    }
                }
            }
        }

        public string GetWadl()
        {
            // The version comes from the endpoint that took the call, so /v1 and /v2 each answer
            // with their own WADL.
            return BuildWadl(CurrentVersion());
        }

        public void WriteWadl(string path)
        {
            // File.WriteAllText replaces any file at that path on the service's machine.
            File.WriteAllText(path, BuildWadl(CurrentVersion()));
        }

        public void WriteTestProjectFiles(string path, string propertiesFilename, string input_rally_testcase_csv, string output_rally_testcase_csv)
        {
            using (_logX.InfoCall("WriteTestProjectFiles"))
            {
                new SoapUIHelper().WriteProjectFiles(path, propertiesFilename, input_rally_testcase_csv, output_rally_testcase_csv);
            }
        }

        public WebEnvironmentOverview GetEnvironmentOverview()
        {
            return new WebEnvironmentOverview(RepositoryManager.p_GetEnvironmentOverview());
        }

        public void SetLoggingOptions(WebLoggingOptions options)
        {
            // Parsed ignoring case, and Enum.Parse accepts comma-separated names such as
            // "RestAPIRequest, RestAPIResponse". An empty value resets to Default, which
            // RestApiLogger reads on the next message.
            CoreSettings.LoggingFlags = string.IsNullOrEmpty(options.LoggingFlags) ? LoggingFlags.Default : (LoggingFlags)Enum.Parse(typeof(LoggingFlags), options.LoggingFlags, true);
            _logX.InfoFormat("LoggingFlags: {0}", CoreSettings.LoggingFlags);
        }

        public WebProductConfiguration GetProductConfiguration()
        {
            return new WebProductConfiguration
            {
                AutoRegisterDiscoveredInstances = ProductConfig.AutoRegisterDiscoveredInstances,
                AutoRegisterExcludeEnterpriseEditionInstances = ProductConfig.AutoRegisterExcludeEnterpriseEditionInstances,
                AutoRegisterExcludeStandardEditionInstances = ProductConfig.AutoRegisterExcludeStandardEditionInstances,
                AutoRegisterExcludeDeveloperEditionInstances = ProductConfig.AutoRegisterExcludeDeveloperEditionInstances,
                AutoRegisterExcludeBIEditionInstances = ProductConfig.AutoRegisterExcludeBIEditionInstances,
                AutoRegisterExcludeWebEditionInstances = ProductConfig.AutoRegisterExcludeWebEditionInstances,
                AutoRegisterExcludeExpressEditionInstances = ProductConfig.AutoRegisterExcludeExpressEditionInstances,
                AutoRegisterExcludeOtherEditionInstances = ProductConfig.AutoRegisterExcludeOtherEditionInstances,
                AutoRegisterExcludeUnknownEditionInstances = ProductConfig.AutoRegisterExcludeUnknownEditionInstances
            };
        }

        /// <summary>
        /// Stores the settings the request gives; one left out keeps its value.
        /// </summary>
        public void SetProductConfiguration(WebProductConfiguration config)
        {
            // Each setting is written only when the body gives it, so
            // {"AutoRegisterDiscoveredInstances": true} changes that one setting alone.
            if (config.AutoRegisterDiscoveredInstances.HasValue) ProductConfig.AutoRegisterDiscoveredInstances = config.AutoRegisterDiscoveredInstances.Value;
            if (config.AutoRegisterExcludeEnterpriseEditionInstances.HasValue) ProductConfig.AutoRegisterExcludeEnterpriseEditionInstances = config.AutoRegisterExcludeEnterpriseEditionInstances.Value;
            if (config.AutoRegisterExcludeStandardEditionInstances.HasValue) ProductConfig.AutoRegisterExcludeStandardEditionInstances = config.AutoRegisterExcludeStandardEditionInstances.Value;
            if (config.AutoRegisterExcludeDeveloperEditionInstances.HasValue) ProductConfig.AutoRegisterExcludeDeveloperEditionInstances = config.AutoRegisterExcludeDeveloperEditionInstances.Value;
            if (config.AutoRegisterExcludeBIEditionInstances.HasValue) ProductConfig.AutoRegisterExcludeBIEditionInstances = config.AutoRegisterExcludeBIEditionInstances.Value;
            if (config.AutoRegisterExcludeWebEditionInstances.HasValue) ProductConfig.AutoRegisterExcludeWebEditionInstances = config.AutoRegisterExcludeWebEditionInstances.Value;
            if (config.AutoRegisterExcludeExpressEditionInstances.HasValue) ProductConfig.AutoRegisterExcludeExpressEditionInstances = config.AutoRegisterExcludeExpressEditionInstances.Value;
            if (config.AutoRegisterExcludeOtherEditionInstances.HasValue) ProductConfig.AutoRegisterExcludeOtherEditionInstances = config.AutoRegisterExcludeOtherEditionInstances.Value;
            if (config.AutoRegisterExcludeUnknownEditionInstances.HasValue) ProductConfig.AutoRegisterExcludeUnknownEditionInstances = config.AutoRegisterExcludeUnknownEditionInstances.Value;
        }

        #endregion

        #region IWebService2

        public string GetApiVersion()
        {
            // A fixed value, answered only through the v2 contract.
            return "2";
        }

        #endregion
    }
}

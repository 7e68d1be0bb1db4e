/*
 * Wraps a REST core service rooted at CoreSettings.CoreServicesBaseUrl. It registers this program
 * as an application, registers instances, reads and writes tags, and marks instances as managed.
 * The application record is cached in _application under _lockApplication and is cleared whenever
 * the base URL change event fires. Instance records are cached by name and by id under
 * _lockCommonInstances, filled from a full GET or from the results of each instance POST. Most tag
 * and association calls first call AddApplication for the application id, and GetCommonInstanceId,
 * which creates the instance when it is not found. Failures are logged and mostly become null or
 * 0; boolean flags choose throwing an ApplicationException carrying CORE_SERVICES_ERROR instead.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.Rest;
using Melretro.SQLelements.Core.Repository.Data;
using TracerX;

namespace Melretro.SQLelements.Core.CommonLayer
{
    internal static class EvbeRen
    {
        private const string APP_ABBREVIATION = "SQLelements";
        internal const string CommonLayerNamespace = "http://schemas.vendor.example/commonlayer";
        private static readonly Logger Log = Logger.GetLogger("Melretro.SQLelements.Core.CommonLayer.EvbeRen");

        /// <summary>
        /// Runs once, before the first use of the class, so the subscription covers every later
        /// base URL change; it is never removed and lives for the whole process.
        /// </summary>
        static EvbeRen()
        {
            CoreSettings.CoreServicesBaseUrlChanged += CoreSettings_CoreServicesBaseUrlChanged;
        }

        /// <summary>
        /// Dropping the cached application makes the next GetApplication or AddApplication query
        /// the service at the new URL instead of returning a record from the old one.
        /// </summary>
        private static void CoreSettings_CoreServicesBaseUrlChanged(object sender, EventArgs e)
        {
            lock(_lockApplication)
            {
                _application = null;
            }
        }

        /// <summary>
        /// Every URL reads CoreServicesBaseUrl at each call, so it follows changes at once; for
        /// base B, appid 5 and instanceid 12, ApplicationInstanceTagsUrl gives
        /// "B/Applications/5/Instances/12/Tags".
        /// </summary>
        public static string InstancesUrl { get { return string.Format("{0}/Instances", CoreSettings.CoreServicesBaseUrl); } }
        public static string ApplicationsUrl { get { return string.Format("{0}/Applications", CoreSettings.CoreServicesBaseUrl); } }
        public static string ApplicationInstancesUrl(int appid) { return string.Format("{0}/Applications/{1}/Instances", CoreSettings.CoreServicesBaseUrl, appid); }
        public static string ApplicationInstanceTagsUrl(int appid, int instanceid) { return string.Format("{0}/Applications/{1}/Instances/{2}/Tags", CoreSettings.CoreServicesBaseUrl, appid, instanceid); }
        public static string ApplicationTagsUrl(int appid) { return string.Format("{0}/Applications/{1}/Tags", CoreSettings.CoreServicesBaseUrl, appid); }
        public static string ApplicationTagsInstancesUrl(int appid) { return string.Format("{0}/Applications/{1}/Tags/Instances", CoreSettings.CoreServicesBaseUrl, appid); }
        /// <summary>
        /// GetInstanceWithNoTagsCount parses the whole response body of this URL as an int.
        /// </summary>
        public static string ApplicationTagsInstancesCountUrl(int appid) { return string.Format("{0}/Applications/{1}/Tags/$/Instances?q=count", CoreSettings.CoreServicesBaseUrl, appid); }
        public static string AllTagsUrl() { return string.Format("{0}/Tags", CoreSettings.CoreServicesBaseUrl); }
        public static string InstanceTagsUrl(int instanceId) { return string.Format("{0}/Instances/{1}/Tags", CoreSettings.CoreServicesBaseUrl, instanceId); }

        /// <summary>
        /// Built on each read, so the message names whichever base URL is current when the error is
        /// raised.
        /// </summary>
        public static string CORE_SERVICES_ERROR { get { return string.Format("An error occurred accessing {0}.  Please verify that the Melretro Core Service is running.", CoreSettings.CoreServicesBaseUrl); } }
        #region Pinging
        /// <summary>
        /// Remembers the last ping failure and when it happened, so repeated identical failures are
        /// logged at verbose level instead of in full each time.
        /// </summary>
        private static readonly object _lockPingException = new object();
        private static Exception _pingException = null;
        private static DateTime _pingExceptionTime = DateTime.MinValue;

        public static void Ping() { Ping(false); }
        /// <summary>
        /// Pings the host of the base URL and only logs the reply; neither a failed reply status
        /// nor a thrown ping error stops the application lookup and registration that follow.
        /// </summary>
        public static void Ping(bool throwError)
        {
            using (Log.VerboseCall(string.Format("Ping({0})", CoreSettings.CoreServicesBaseUrl)))
            {
                try
                {
                    using (var p = new System.Net.NetworkInformation.Ping())
                    {
                        // A malformed base URL throws here and lands in the catch below, like a
                        // ping failure.
                        Uri u = new Uri(CoreSettings.CoreServicesBaseUrl);
                        Log.VerboseFormat("Ping {0}...", u.Host);
                        PingReply r = p.Send(u.Host);
                        Log.VerboseFormat("Ping {0} status:{1} ({2})", u.Host, r.Status.GetDescription(), r.Status);
                    }
                }
                catch (Exception e)
                {
                    // Full logging happens on the first failure, on a message different from the
                    // last one, or on the same message after more than an hour; for example, the
                    // same error at 0 and 90 minutes is logged in full twice. Because the time is
                    // reset on every failure, the same error repeating every 30 minutes stays
                    // verbose after the first.
                    lock (_lockPingException)
                    {
                        if (_pingException == null) ExceptionLogger.Log(Log, "Ping() Exception1", e);
                        else if (_pingException.Message != e.Message) ExceptionLogger.Log(Log, "Ping() Exception2", e);
                        else if (_pingExceptionTime < DateTime.UtcNow.AddHours(-1)) ExceptionLogger.Log(Log, "Ping() Exception3", e);
                        else Log.VerboseFormat("Ping() error '{0}'", e.Message);
                        _pingExceptionTime = DateTime.UtcNow;
                        _pingException = e;
                    }
                }

                // With throwError false, errors from the lookup are swallowed so that a failed
                // lookup still falls through to registration, which then decides whether to throw.
                Application app = null;
                try
                {
                    // With throwError true, GetApplication skips the cache and rethrows service
                    // errors.
                    app = GetApplication(throwError);
                }
                catch (Exception e)
                {
                    if (throwError) throw new ApplicationException(CORE_SERVICES_ERROR, e);
                }
                // A null result means either no matching application or a swallowed error;
                // AddApplication repeats the lookup through the cache before posting a new
                // registration.
                if (app == null)
                {
                    Log.VerboseFormat("Failed to find application {0}", APP_ABBREVIATION);
                    AddApplication(throwError);
                }
            }
        }
        #endregion

        #region Applications
        /// <summary>
        /// Guards _application, which Ping, GetApplication, AddApplication and the URL change
        /// handler all read or write.
        /// </summary>
        private static readonly object _lockApplication = new object();
        private static Application _application = null;

        public static Application GetApplication() { return GetApplication(false); }
        /// <summary>
        /// With throwError false, a cached application is returned without any request; otherwise,
        /// or when nothing is cached, the service list is fetched. A match needs both the
        /// abbreviation and ServiceBaseUrl equal to CoreSettings.BaseUrl, ignoring case. Only a
        /// found match is cached, and a miss leaves any earlier cache entry in place. Errors are
        /// logged, then rethrown unwrapped when throwError is set; otherwise null is returned.
        /// </summary>
        public static Application GetApplication(bool throwError)
        {
            try
            {
                if (!throwError)
                {
                    lock (_lockApplication)
                    {
                        if (_application != null) return _application;
                    }
                }
                
                var c = new RestClient();
                c.EndPoint = ApplicationsUrl;
                c.Method = HttpVerb.GET;
                ApplicationCollection ac = JsonHelper.FromJSON<ApplicationCollection>(c.MakeRequest());
                // Compares against CoreSettings.BaseUrl, not CoreServicesBaseUrl, so this
                // program's own base URL tells its registration apart from others with the same
                // abbreviation.
                Application app = ac.Find(a => (string.Compare(a.Abbreviation, APP_ABBREVIATION, true) == 0) && (0 == string.Compare(a.ServiceBaseUrl, CoreSettings.BaseUrl, true)));
                if (app != null)
                {
                    lock (_lockApplication) { _application = app; }
                }
                return app;
            }
            catch (Exception e)
            {
                ExceptionLogger.Log("GetApplication() Exception!", e);
                if (throwError) throw;
            }
            return null;
        }

        /// <summary>
        /// True when an application was found or registered; it never throws, because
        /// AddApplication is called with false.
        /// </summary>
        public static bool TryAddApplication()
        {
            return null != AddApplication();
        }

        public static Application AddApplication() { return AddApplication(false); }
        /// <summary>
        /// Returns the existing registration when it still matches, otherwise posts a new one and
        /// caches the returned record.
        /// </summary>
        public static Application AddApplication(bool throwException)
        {
            using (Log.InfoCall(string.Format("AddApplication({0})", CoreSettings.CoreServicesBaseUrl)))
            {
                try
                {
                    Application app = GetApplication();
                    // GetApplication(false) returns the cache without checking it, so this recheck
                    // catches a cached record whose ServiceBaseUrl no longer equals
                    // CoreSettings.BaseUrl and registers anew.
                    if (null != app && 
                        (string.Compare(app.Abbreviation, APP_ABBREVIATION, true) == 0) &&
                        (string.Compare(app.ServiceBaseUrl, CoreSettings.BaseUrl, true) == 0)) return app;

                    var ca = new CreateApplication();
                    ca.Abbreviation = APP_ABBREVIATION;
                    ca.Name = "SQL Elements";
                    // Reports the version of the assembly holding this class.
                    ca.Version = typeof(EvbeRen).Assembly.GetName().Version.ToString();
                    ca.ServiceBaseUrl = CoreSettings.BaseUrl;

                    RestClient client = new RestClient();
                    client.EndPoint = ApplicationsUrl;
                    client.Method = HttpVerb.POST;
                    client.PostData = ca.ToJSON();

                    // The POST response is cached as is, without the match test, so later cached
                    // lookups return it directly.
                    app = JsonHelper.FromJSON<Application>(client.MakeRequest());
                    lock (_lockApplication) { _application = app; }
                    return app;
                }
                catch (Exception e)
                {
                    ExceptionLogger.Log(Log, "AddApplication() Exception", e);
                    if (throwException) throw new ApplicationException(CORE_SERVICES_ERROR, e);
                }
            }
            return null;
        }
        #endregion

        #region Instances
        /// <summary>
        /// Registers names in one POST, each stamped with the current UTC time as first seen.
        /// Results go into the instance caches; any failure, including a null sequence, is logged
        /// and gives null, never an exception.
        /// </summary>
        public static CreateInstanceResults AddInstances(IEnumerable<string> instances)
        {
            using (Log.InfoCall(string.Format("AddInstances({0})", CoreSettings.CoreServicesBaseUrl)))
            {
                try
                {
                    CreateInstances list = new CreateInstances();
                    foreach (var i in instances)
                    {
                        list.Add(new CreateInstance() { Name = i, UtcFirstSeen = DateTime.UtcNow });
                    }

                    RestClient client = new RestClient();
                    client.EndPoint = InstancesUrl;
                    client.Method = HttpVerb.POST;
                    client.PostData = list.ToJSON();

                    var results = JsonHelper.FromJSON<CreateInstanceResults>(client.MakeRequest());
                    CacheCommonInstances(results);
                    return results;
                }
                catch (Exception e)
                {
                    ExceptionLogger.Log(Log, "AddInstances() Exception", e);
                }
            }
            return null;
        }

        /// <summary>
        /// Like the name overload, but it carries owner, location and comments, and uses
        /// FirstDiscovered when IsValid accepts it, falling back to the current UTC time.
        /// </summary>
        public static CreateInstanceResults AddInstances(System.Collections.Generic.List<Repository.Data.Instance> instances)
        {
            using (Log.InfoCall(string.Format("AddInstances({0})", CoreSettings.CoreServicesBaseUrl)))
            {
                try
                {
                    CreateInstances list = new CreateInstances();
                    foreach (var ii in instances)
                    {
                        list.Add(new CreateInstance()
                            { 
                                Name = ii.Name,
                                UtcFirstSeen = ii.FirstDiscovered.IsValid() ? ii.FirstDiscovered : DateTime.UtcNow,
                                Owner = ii.Owner,
                                Location = ii.Location,
                                Comments = ii.Comments
                            }
                        );
                    }

                    RestClient client = new RestClient();
                    client.EndPoint = InstancesUrl;
                    client.Method = HttpVerb.POST;
                    client.PostData = list.ToJSON();

                    var results = JsonHelper.FromJSON<CreateInstanceResults>(client.MakeRequest());
                    CacheCommonInstances(results);
                    return results;
                }
                catch (Exception e)
                {
                    ExceptionLogger.Log(Log, "AddInstances() Exception", e);
                }
            }
            return null;
        }

        /// <summary>
        /// Merges posted results into both caches, skipping null entries and entries without an
        /// Instance; an existing entry with the same name or id is overwritten.
        /// </summary>
        private static void CacheCommonInstances(CreateInstanceResults r)
        {
            if (r == null) return;
            lock (_lockCommonInstances)
            {
                foreach (var i in r)
                {
                    if (i != null && i.Instance != null)
                    {
                        _commonInstances[i.Instance.Name] = i.Instance;
                        _commonInstancesById[i.Instance.Id] = i.Instance;
                    }
                }
            }
        }

        /// <summary>
        /// Sends a single-element list and returns the result whose name matches, ignoring case;
        /// posting "Srv1" and getting back "SRV1" still matches. Null means the call failed or no
        /// result matched.
        /// </summary>
        internal static CommonInstance AddInstance(Repository.Data.Instance instance)
        {
            CreateInstanceResults results = AddInstances(new List<Repository.Data.Instance>() { instance });
            if (results == null) return null;
            foreach (var i in results)
            {
                if ((i.Instance != null) && string.Compare(i.Instance.Name, instance.Name, true) == 0) return i.Instance;
            }
            return null;
        }

        internal static CommonInstance AddInstance(string name)
        {
            CreateInstanceResults results = AddInstances(new List<string>() {name});
            if (results == null) return null;
            foreach(var i in results)
            {
                if ((i.Instance != null) && string.Compare(i.Instance.Name, name, true)==0) return i.Instance;
            }
            return null;
        }

        #endregion

        #region Tags

        /// <summary>
        /// Unlike the other tag reads, this throws instead of returning null: when no application
        /// is available, when lookup fails, or when the GET fails. Each failure becomes an
        /// ApplicationException with CORE_SERVICES_ERROR, and an empty name returns null.
        /// </summary>
        internal static WeightedTags GetApplicationInstanceTags(string instanceName)
        {
            if (string.IsNullOrEmpty(instanceName)) return null;
            int commonInstanceId = 0;
            Application app = AddApplication();
            if (app == null)
            {
                Log.Debug("Common layer failed to return application id");
                throw new ApplicationException(CORE_SERVICES_ERROR);
            }
            try
            {
                // If the instance cannot be found or created, the id stays 0 and the request is
                // still sent with 0 in the URL.
                commonInstanceId = GetCommonInstanceId(instanceName); // instance must exist to get tags, GetCommonInstanceId will create if it doesn't exist
                var c = new RestClient();
                c.EndPoint = ApplicationInstanceTagsUrl(app.Id, commonInstanceId);
                c.Method = HttpVerb.GET;
                return JsonHelper.FromJSON<WeightedTags>(c.MakeRequest());
            }
            catch (Exception e)
            {
                // The id logged is 0 when the failure happened in or before the instance lookup.
                ExceptionLogger.Log(Log, string.Format("GetApplicationInstanceTags({0}, {1}) Failed!", instanceName, commonInstanceId), e);
                throw new ApplicationException(CORE_SERVICES_ERROR, e);
            }
        }

        /// <summary>
        /// Returns null when no application is available or the request fails; it never throws.
        /// </summary>
        internal static WeightedTags GetApplicationTags()
        {
            try
            {
                Application app = AddApplication();
                if (app == null)
                {
                    Log.Debug("Common layer failed to return application id");
                    return null;
                }

                var c = new RestClient();
                c.EndPoint = ApplicationTagsUrl(app.Id);
                c.Method = HttpVerb.GET;
                return JsonHelper.FromJSON<WeightedTags>(c.MakeRequest());
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(Log, "GetApplicationTags() Failed!", e);
            }
            return null;
        }

        /// <summary>
        /// Posts IncludeUntagged = true, so untagged instances are part of the membership list; it
        /// returns null on any failure.
        /// </summary>
        internal static TagMembersList GetTagMembers()
        {
            using (Log.DebugCall("GetTagMembers()"))
            {
                try
                {
                    Application app = AddApplication();
                    if (app == null)
                    {
                        Log.Debug("Common layer failed to return application id");
                        return null;
                    }

                    var c = new RestClient();
                    c.EndPoint = ApplicationTagsInstancesUrl(app.Id);
                    c.Method = HttpVerb.POST;
                    c.PostData = new GetTagMembers() { IncludeUntagged = true }.ToJSON();
                    Log.DebugFormat("PostData: {0}", c.PostData);
                    var response = c.MakeRequest();
                    // Math.Min keeps Substring inside the response; a 40-character body logs all
                    // 40 characters, a longer one only its first 128.
                    Log.DebugFormat("ResponseData: {0}", response.Substring(0, Math.Min(128, response.Length)));
                    return JsonHelper.FromJSON<TagMembersList>(response);
                }
                catch (Exception e)
                {
                    ExceptionLogger.Log(Log, "GetTagMembers() Failed!", e);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns 0 both when the service reports none and on any failure, including a body that
        /// int.Parse rejects.
        /// </summary>
        internal static int GetInstanceWithNoTagsCount()
        {
            using (Log.DebugCall("GetTagMembers()"))
            {
                try
                {
                    Application app = AddApplication();
                    if (app == null)
                    {
                        Log.Debug("Common layer failed to return application id");
                        return 0;
                    }

                    var c = new RestClient();
                    c.EndPoint = ApplicationTagsInstancesCountUrl(app.Id);
                    c.Method = HttpVerb.GET;
                    var response = c.MakeRequest();
                    Log.DebugFormat("ResponseData: {0}", response.Substring(0, Math.Min(128, response.Length)));
                    return int.Parse(response);
                }
                catch (Exception e)
                {
                    ExceptionLogger.Log(Log, "GetTagMembers() Failed!", e);
                }
            }
            return 0;
        }




        /// <summary>
        /// Reads every tag from the service, without first resolving or registering the
        /// application.
        /// </summary>
        internal static WeightedTags GetAllTags()
        {
            try
            {
                var c = new RestClient();
                c.EndPoint = AllTagsUrl();
                c.Method = HttpVerb.GET;
                return JsonHelper.FromJSON<WeightedTags>(c.MakeRequest());
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(Log, "GetAllTags() Failed!", e);
            }
            return null;
        }

        /// <summary>
        /// Does nothing for null tags or an empty name. Otherwise it resolves or creates the
        /// instance id and sends the tags with PUT; the response is ignored and failures are only
        /// logged.
        /// </summary>
        internal static void SetInstanceTags(string name, Tags tags)
        {
            if (tags == null) { return; }
            if (string.IsNullOrEmpty(name)) return;
            int commonInstanceId = 0;
            try
            {
                commonInstanceId = GetCommonInstanceId(name); // instance must exist to set tags, GetCommonInstanceId will create if it doesn't exist
                RestClient client = new RestClient();
                client.EndPoint = InstanceTagsUrl(commonInstanceId);
                client.Method = HttpVerb.PUT;
                client.PostData = tags.ToJSON();
                Log.DebugFormat("Associating tags for instance {0} using url {1} (Tags:{2})", commonInstanceId, client.EndPoint, tags.ToDelimitedString(","));
                Log.DebugFormat("PostData: {0}", client.PostData);
                client.MakeRequest();
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(Log, string.Format("SetInstanceTags({0}, {1}) Failed!", name, commonInstanceId), e);
            }
        }
        #endregion

        #region Instance caches
        /// <summary>
        /// Guards both dictionaries, which are always updated together; name keys use the default
        /// comparer, so they are case-sensitive.
        /// </summary>
        private static readonly object _lockCommonInstances = new object();
        private static Dictionary<string, CommonInstance> _commonInstances = new Dictionary<string, CommonInstance>();
        private static Dictionary<int, CommonInstance> _commonInstancesById = new Dictionary<int, CommonInstance>();

        /// <summary>
        /// On a cache miss, reloads the full instance list once and checks again; it returns null
        /// instead of creating anything. The lock is held across the network call, and with
        /// throwException the ApplicationException from GetInstances propagates out.
        /// </summary>
        public static CommonInstance GetCommonInstance(int id, bool throwException)
        {
            lock (_lockCommonInstances)
            {
                CommonInstance instance = null;
                if (_commonInstancesById.TryGetValue(id, out instance))
                {
                    if (instance != null) return instance;
                }
                LoadCommonInstanceCache(throwException);
                if (_commonInstancesById.TryGetValue(id, out instance))
                {
                    if (instance != null) return instance;
                }
            }
            return null;
        }

        /// <summary>
        /// Callers must hold _lockCommonInstances. Entries are merged, so instances no longer
        /// listed by the service stay cached.
        /// </summary>
        private static void LoadCommonInstanceCache(bool throwException)
        {
            using (Log.DebugCall("LoadCommonInstanceCache()"))
            {
                CommonInstanceCollection instances = GetInstances(throwException);
                if (instances == null) return;
                foreach (var instance in instances)
                {
                    _commonInstances[instance.Name] = instance;
                    _commonInstancesById[instance.Id] = instance;
                    Log.DebugFormat("LoadCommonInstanceCache({0}, {1})", instance.Name, instance.Id);
                }
            }
        }

        /// <summary>
        /// Tries the cache, then one full reload, then creates the instance through AddInstance.
        /// That last step runs after the lock is released and caches its own result through
        /// CacheCommonInstances.
        /// </summary>
        public static CommonInstance GetCommonInstance(string name)
        {
            lock (_lockCommonInstances)
            {
                CommonInstance instance = null;
                if (_commonInstances.TryGetValue(name, out instance))
                {
                    if (instance != null) return instance;
                }
                LoadCommonInstanceCache(false);
                if (_commonInstances.TryGetValue(name, out instance))
                {
                    if (instance != null) return instance;
                }
            }
            return AddInstance(name);
        }

        /// <summary>
        /// Returns 0 when the instance can be neither found nor created, and callers pass that 0 on
        /// as an id.
        /// </summary>
        public static int GetCommonInstanceId(string name) 
        {
            var ci = GetCommonInstance(name);
            if (ci == null) return 0;
            return ci.Id;
        }
        #endregion

        #region Application Instances
        /// <summary>
        /// Always posts the instance, even if it is already cached, then marks it by the id the
        /// service returns.
        /// </summary>
        internal static void SetApplicationInstance(Repository.Data.Instance i, bool managed)
        {
            CommonInstance ci = AddInstance(i);
            if (ci == null) {
                Log.DebugFormat("Core failed to add instance {0}", i.Name);
                return;
            }

            Log.DebugFormat("Set application instance {0} - {1} managed:{2}", ci.Name, ci.Id, managed);
            SetApplicationInstance(ci.Id, managed);
        }

        internal static void SetApplicationInstance(string name, bool managed)
        {
            CommonInstance ci = AddInstance(name);
            if (ci == null)
            {
                Log.DebugFormat("Core failed to add instance {0}", name);
                return;
            }

            Log.DebugFormat("Set application instance {0} - {1} managed:{2}", ci.Name, ci.Id, managed);
            SetApplicationInstance(ci.Id, managed);
        }
    
        /// <summary>
        /// Posts one managed-flag request for the id under the application's instances; failures
        /// and a missing application are only logged.
        /// </summary>
        internal static void SetApplicationInstance(int common_instance_id, bool managed)
        {
            try
            {
                Application app = AddApplication();
                if (app == null)
                {
                    Log.Debug("Common layer failed to return application id");
                    return;
                }

                var c = new RestClient();
                c.EndPoint = ApplicationInstancesUrl(app.Id);
                c.Method = HttpVerb.POST;
                var requests = new SetApplicationInstanceRequests()
                {
                    (new SetApplicationInstanceManaged() { InstanceId = common_instance_id, IsManaged = managed }) as SetApplicationInstanceRequest
                };
                c.PostData = requests.ToJSON();
                Log.DebugFormat("Associating instance {0} to application {1} using url {2} (IsManaged:{3})", common_instance_id, app.Id, c.EndPoint, managed);
                Log.DebugFormat("PostData: {0}", c.PostData);
                // MakeRequest is evaluated as a log argument, so the request is sent whatever the
                // log level; the response is used only for this log line.
                Log.DebugFormat("ResponseData: {0}", c.MakeRequest());
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(Log, string.Format("SetApplicationInstance({0}) Failed!", common_instance_id), e);
            }

        }

        #endregion
        #region Common layer instances
        /// <summary>
        /// Lists every instance known to the service, not just this application's; the result fills
        /// the instance caches.
        /// </summary>
        internal static CommonInstanceCollection GetInstances(bool throwException)
        {
           try
            {
                var client = new RestClient();
                client.EndPoint = InstancesUrl;
                client.Method = HttpVerb.GET;
                CommonInstanceCollection results = JsonHelper.FromJSON<CommonInstanceCollection>(client.MakeRequest());
                if (results != null) Log.DebugFormat("There were {0} instances returned by the common layer", results.Count);
                return results;
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(Log, "GetInstances() Failed!", e);
                if (throwException) throw new ApplicationException(CORE_SERVICES_ERROR, e);
            }
            return null;
        }

        /// <summary>
        /// Can throw from AddApplication when throwException is set; the query string limits
        /// results to instances marked managed for this application.
        /// </summary>
        internal static CommonInstanceCollection GetApplicationInstances(bool throwException)
        {
            Application app = AddApplication(throwException);
            if (app == null)
            {
                Log.Debug("Common layer failed to return application id before loading application instances");
                return null;
            }
            try
            {
                var c = new RestClient();
                c.EndPoint = ApplicationInstancesUrl(app.Id)+"?ismanaged=true";
                c.Method = HttpVerb.GET;
                CommonInstanceCollection results = JsonHelper.FromJSON<CommonInstanceCollection>(c.MakeRequest());
                if (results != null) Log.DebugFormat("There were {0} instances returned by the common layer", results.Count);
                return results;
            }
            catch (Exception e)
            {
                ExceptionLogger.Log(Log, "GetApplicationInstances() Failed!", e);
                if (throwException) throw new ApplicationException(CORE_SERVICES_ERROR, e);
            }
            return null;
        }
        #endregion
    }
}

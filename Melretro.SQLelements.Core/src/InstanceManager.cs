/*
 * Keeps a process-wide cache of SQL Server instance records, keyed both by ID and by
 * case-insensitive name, and loads records from RepositoryManager on a miss. Registers,
 * auto-registers, removes, restores and updates instances, and passes each change to EvbeRen.
 * InsertDiscoveredInstances trims the discovered names, auto-registers those allowed by license,
 * configuration and a rolling daily cap, and then stores the whole list. RegisterInstance can
 * first check SQL and WMI connectivity through ValidateInstanceConnection. The
 * GetUnifiedInstanceID and GetProductInstanceID overloads translate between product instance IDs
 * and EvbeRen common instance IDs, creating a missing counterpart on the way, and most of them
 * pass IDs through unchanged when UseCommonInstanceID is false.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Net.NetworkInformation;
using System.Data;
using System.Management;
using TracerX;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.CommonLayer;
using Melretro.SQLelements.Core.Licensing;
using Melretro.SQLelements.Core.Services.Collectors;
using Melretro.SQLelements.Core.Exceptions;

using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Common.Exceptions;
using Melretro.SQLelements.Common.Extensions;

namespace Melretro.SQLelements.Core
{
    internal static class InstanceManager {
        private static Logger _logX = Logger.GetLogger("InstanceManager");
        /// <summary>
        /// Checked by GetUnifiedInstanceID(int), GetUnifiedInstanceID(string) and
        /// GetProductInstanceID(int); when false they return the product ID as is. Volatile so a
        /// change made on one thread is seen by readers on other threads.
        /// </summary>
        public static volatile bool UseCommonInstanceID = true;

        #region Instance Discovery and Registration
        /// <summary>
        /// Serializes InsertDiscoveredInstances so two discovery batches cannot auto-register or
        /// insert at the same time.
        /// </summary>
        private static object _lockInstanceDiscovery = new object();
        /// <summary>
        /// A single lock guards both dictionaries so that a name entry and its ID entry are added
        /// and removed together.
        /// </summary>
        private static object _lockInstanceCache = new object();
        /// <summary>
        /// Name to ID, ignoring case, so "HOST\SQL1" and "host\sql1" resolve to the same entry.
        /// </summary>
        private static Dictionary<string, int> _instanceNameMap = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
        private static Dictionary<int, Instance> _instanceCache = new Dictionary<int, Instance>();
        /// <summary>
        /// Returns early only when the same ID is already cached under the same name (ignoring
        /// case); a null or mismatched cached entry is logged and then overwritten.
        /// </summary>
        private static void AddInstanceToCache(Instance instance) {
            if (instance == null)
                return;
            lock (_lockInstanceCache)
            {
                Instance cached_instance = null;
                if (_instanceCache.TryGetValue(instance.ID, out cached_instance))
                {
                    if (cached_instance == null)
                    {
                        _logX.Error("The instance cache has been updated with a null object for " + instance.Name);
                    }
                    else if (string.Compare(cached_instance.Name, instance.Name, true) != 0 || cached_instance.ID != instance.ID)
                    {
                        _logX.Error(string.Format("Mismatch instance cache - Instance={0}:{1} Cache={2}:{3}",
                            instance.Name, instance.ID, cached_instance.Name, cached_instance.ID));
                    }
                    else
                    {
                        // Already have the instance in my cache
                        return;
                    }
                }
                // A clone is stored, so later changes the caller makes to its own object do not
                // reach the cache.
                _instanceCache[instance.ID] = instance.Clone() as Instance;
                _instanceNameMap[instance.Name] = instance.ID;
            }
        }

        /// <summary>
        /// Uses the name and ID of the object passed in; both must match the cached keys for both
        /// entries to go.
        /// </summary>
        private static void RemoveInstanceFromCache(Instance instance)
        {
            if (instance == null)
                return;
            lock (_lockInstanceCache)
            {
                _instanceNameMap.Remove(instance.Name);
                _instanceCache.Remove(instance.ID);
            }
        }
        /// <summary>
        /// Looks up name to ID and then ID to instance. If the name is known but the ID entry is
        /// gone it reloads by ID, and if that still fails it loads by name. A hit returns the
        /// cached object itself, while a miss returns the repository object and caches a clone of
        /// it.
        /// </summary>
        private static Instance GetInstanceFromCache(string name) {
            if (string.IsNullOrEmpty(name))
                return null;
            var instance = null as Instance;
            lock (_lockInstanceCache)
            {
                int instance_id = 0;
                if (_instanceNameMap.TryGetValue(name, out instance_id))
                {
                    if (_instanceCache.TryGetValue(instance_id, out instance))
                    {
                        // hit!
                        return instance;
                    }
                    // The repository is queried while the cache lock is held, so other cache users
                    // wait for this call.
                    instance = RepositoryManager.p_GetInstanceByID(instance_id);
                }
                if (instance == null)
                {
                    instance = RepositoryManager.p_GetInstanceByName(name);
                }
            }
            if (instance != null)
            {
                // Called after the lock is released; AddInstanceToCache takes the lock again on
                // its own.
                AddInstanceToCache(instance);
            }
            return instance;
        }
        /// <summary>
        /// Same hit-or-load path as the name overload, but keyed only by ID; the name map is filled
        /// through AddInstanceToCache on a miss.
        /// </summary>
        private static Instance GetInstanceFromCache (int instance_id)
        {
            var instance = null as Instance;
            lock (_lockInstanceCache)
            {
                if (_instanceCache.TryGetValue(instance_id, out instance))
                {
                    // hit!
                    return instance;
                }
                instance = RepositoryManager.p_GetInstanceByID(instance_id);
            }
            if (instance != null)
            {
                AddInstanceToCache(instance);
            }
            return instance;
        }

        /// <summary>
        /// Insert a collection of instance strings into the cache of registered or discovered instances.
        /// </summary>
        /// <param name="discoveredInstances">Contains an enumeration of instance names</param>
        /// <returns></returns>
        public static int InsertDiscoveredInstances(IEnumerable<string> discoveredInstances)
        {
            // A null or empty input returns 0 without touching the repository or
            // auto-registration.
            if (discoveredInstances.IsNullOrEmpty())
                return 0;
            // The query is deferred, so each of the three consumers below enumerates and trims the
            // input again. For example, "  host1 " becomes "host1" and "   " is dropped.
            var discovered = from i in discoveredInstances where !string.IsNullOrEmpty(i) && !string.IsNullOrWhiteSpace(i) select i.Trim();
            lock (_lockInstanceDiscovery)
            {
                // Runs before the insert; it catches its own exceptions, so a failed
                // auto-registration does not stop the discovered names from being stored.
                AutoRegisterInstances(discovered);
                int result = RepositoryManager.p_InsertDiscoveredInstances(discovered);

                // Inform any external registered instances manager about the newly discovered instances.
                EvbeRen.AddInstances(discovered);

                // The repository's count is returned, not the number of instances auto-registered.
                return result;
            }
        }

        /// <summary>
        /// Gates run in order: empty input, expired license, configuration switch off. Candidates
        /// are comma-free names not already known (IsEqualTo on Name). The count is limited by a
        /// rolling 24-hour cap of 100 and, for a limited license, by the free license seats. Each
        /// candidate is then checked by edition in parallel.
        /// </summary>
        private static void AutoRegisterInstances(IEnumerable<string> discovered)
        {
            try
            {
                if (discovered.IsNullOrEmpty())
                    return;
                if (LicenseManager.IsExpired())
                    return;
                if (!ProductConfig.AutoRegisterDiscoveredInstances)
                    return;
                var known = RepositoryManager.p_GetAllKnownInstances();
                var registered_count = 0;
                IEnumerable<string> new_instances = null;
                if (!known.IsNullOrEmpty())
                {
                    new_instances = from p in discovered where p.IndexOf(',') == -1 && null == known.FirstOrDefault(i => i.Name.IsEqualTo(p)) select p;
                    // Counts registered known instances only; unregistered known ones do not use
                    // license seats here.
                    registered_count = (from i in known where i.IsRegistered select i).Count();
                }
                else
                {
                    // This should never happen.
                    new_instances = from p in discovered where p.IndexOf(',') == -1 select p;
                }
                if (new_instances.IsNullOrEmpty())
                    return;

                var when = DateTime.UtcNow;
                var hrAgo = DateTime.UtcNow.AddHours(-24);
                // Drops timestamps 24 hours old or older from the front of the queue. Entries are
                // enqueued in time order, so the scan stops at the first recent one.
                while (_autoRegistrationCounter.TryPeek(out when) && when <= hrAgo)
                {
                    if (!_autoRegistrationCounter.TryDequeue(out when))
                        break;
                }
                // For example, 30 auto-registrations in the last 24 hours leave room for 70 more.
                int maxInstances = 100 - _autoRegistrationCounter.Count;
                if (maxInstances <= 0)
                {
                    _logX.DebugFormat("Skip auto registration due to {0} instances already auto-registered today.",
                        _autoRegistrationCounter.Count);
                    return;
                }

                var license = LicenseManager.CurrentLicense;
                if (Object.ReferenceEquals(license, null))
                {
                    _logX.Debug("Skip auto registration due to no license being found!");
                    return;
                }
                // Unlimited licenses skip the seat check. Otherwise, with 70 left under the daily
                // cap, 25 licensed servers and 20 registered, maxInstances becomes 5.
                if (!license.IsUnlimited)
                {
                    if (registered_count >= license.LicensedServers)
                    {
                        _logX.DebugFormat("Skip auto registration due to all {0} licenses being used.",
                            license.LicensedServers);
                        return; // all licenses being used.
                    }
                    maxInstances = (int)Math.Min(maxInstances, license.LicensedServers - registered_count);
                }
                _logX.DebugFormat("A max of {0} instances will be registered. (LicensedServers:{1} registeredCount:{2})",
                    maxInstances,
                    license.LicensedServers, registered_count);

                // The edition switches are read once here, so every parallel iteration uses the
                // same settings.
                bool excludeEE = ProductConfig.AutoRegisterExcludeEnterpriseEditionInstances;
                bool excludeBI = ProductConfig.AutoRegisterExcludeBIEditionInstances;
                bool excludeStd = ProductConfig.AutoRegisterExcludeStandardEditionInstances;
                bool excludeDev = ProductConfig.AutoRegisterExcludeDeveloperEditionInstances;
                bool excludeWeb = ProductConfig.AutoRegisterExcludeWebEditionInstances;
                bool excludeExpress = ProductConfig.AutoRegisterExcludeExpressEditionInstances;
                bool excludeOther = ProductConfig.AutoRegisterExcludeOtherEditionInstances;
                bool excludeUnknown = ProductConfig.AutoRegisterExcludeUnknownEditionInstances;

                // Held as a long so the Interlocked calls can share it across threads.
                long remainging_quota = maxInstances;
                System.Threading.Tasks.Parallel.ForEach(new_instances, (i, loopstate) =>
                {
                    try
                    {
                        // Break stops new iterations from starting, but this iteration carries on;
                        // the Decrement check below is what keeps registrations within the quota.
                        if (System.Threading.Interlocked.Read(ref remainging_quota) < 1)
                            loopstate.Break();

                        SqlServerVersion version;
                        // An instance whose version cannot be read falls back to the
                        // unknown-edition switch.
                        bool exclude = excludeUnknown;
                        if (SqlServerVersion.TryRead(i, out version))
                        {
                            if (SqlServerVersion.IsFeatureSupported(ProductFeature.Monitoring, version))
                            {
                                // Editions are matched by prefix, ignoring case; an edition that
                                // matches none of these prefixes uses the other-edition switch.
                                if (version.Edition.StartsWith("enterprise", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    exclude = excludeEE;
                                }
                                else if (version.Edition.StartsWith("business", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    exclude = excludeBI;
                                }
                                else if (version.Edition.StartsWith("developer", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    exclude = excludeDev;
                                }
                                else if (version.Edition.StartsWith("express", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    exclude = excludeExpress;
                                }
                                else if (version.Edition.StartsWith("web", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    exclude = excludeWeb;
                                }
                                else if (version.Edition.StartsWith("standard", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    exclude = excludeStd;
                                }
                                else
                                {
                                    exclude = excludeOther;
                                }
                            }
                            else
                            {
                                // Don't auto register if monitoring is not supported
                                exclude = true;
                            }
                        }
                        if (exclude)
                        {
                            return;
                        }

                        // Each registration first claims a unit of quota. With a quota of 2 and
                        // three threads, the third gets -1 and registers nothing.
                        if (System.Threading.Interlocked.Decrement(ref remainging_quota) >= 0)
                        {
                            // Registers with the default integrated credentials and no connection
                            // check. Only a registration that returns is recorded in the 24-hour
                            // queue.
                            RegisterInstance(new Instance { Name = i, SqlAuthToken = SqlServerAuthToken.DefaultIntegrated }, validateConnection: false);
                            _autoRegistrationCounter.Enqueue(DateTime.UtcNow);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure for one name is logged, and the other names keep going.
                        ExceptionLogger.Log(_logX, "Failed to auto-register " + i, ex);
                    }
                });
            }
            catch (Exception ex)
            {
                // Any other failure is logged and swallowed, so discovery continues.
                ExceptionLogger.Log(_logX, "AutoRegisterInstances Exception!", ex);
            }
        }
        /// <summary>
        /// The caller's object is changed: Name is normalized (or validated and normalized), and
        /// Enabled is set to true. A repository record with the same name blocks registration only
        /// if it is registered and not deleted. The repository's result is cached and returned.
        /// </summary>
        public static Instance RegisterInstance(Instance instance, bool validateConnection)
        {
            Common.Helpers.ArgumentHelper.AssertNotNull(instance, "instance");
            Common.Helpers.ArgumentHelper.AssertNotNullOrEmpty(instance.Name, "instance.Name");

            using (_logX.InfoCall("RegisterInstance(" + instance.Name + ")"))
            {
                if (validateConnection)
                    instance = ValidateInstanceConnection(instance);
                else
                    instance.Name = Common.Helpers.SqlServerHelper.NormalizeSqlServerInstanceName(instance.Name, false);
                Instance existing = RepositoryManager.p_GetInstanceByName(instance.Name);
                if (existing != null && string.Compare(existing.Name, instance.Name, true) == 0 && existing.IsRegistered && !existing.Deleted)
                {
                    throw new InstanceAlreadyExistsException(instance, existing);
                }
                instance.Enabled = true;
                existing = RepositoryManager.p_RegisterInstance(instance);

                // Inform the product Name of this new registered instance.
                EvbeRen.SetApplicationInstance(instance, true);

                AddInstanceToCache(existing);

                return existing;
            }
        }

        /// <summary>
        /// Normalizes the name, then runs the SQL check before the WMI check. The same object is
        /// returned, with Clustered and CaseSensitive filled in by the SQL check.
        /// </summary>
        public static Instance ValidateInstanceConnection (Instance instance)
        {
            Common.Helpers.ArgumentHelper.AssertNotNull(instance, "instance");
            Common.Helpers.ArgumentHelper.AssertNotNullOrEmpty(instance.Name, "instance.Name");
            using (_logX.InfoCall(string.Format("ValidateInstanceConnection({0})", instance.Name)))
            {
                instance.Name = Common.Helpers.SqlServerHelper.NormalizeSqlServerInstanceName(instance.Name, false);
                VerifyInstanceConnection(instance);
                VerifyWmiConnection(instance);
                return instance;
            }
        }

        /// <summary>
        /// With UseOleForWmi set, only server prerequisites are checked and no WMI query runs.
        /// Otherwise a remote Win32_ComputerSystem query must return at least one object. Errors on
        /// the WMI path are rethrown as ApplicationException carrying the original message.
        /// </summary>
        private static void VerifyWmiConnection(Instance instance)
        {
            using (_logX.DebugCall(string.Format("VerifyWmiConnection({0})", instance.Name)))
            {
                using (ISqlConnection conn = instance.OpenConnection(false))
                {
                    if (instance.UseOleForWmi)
                    {
                        if (!conn.IsOleEnabled())
                            throw new ApplicationException(string.Format("To use OLE for WMI collection, the 'Ole Automation Procedures' configuration option must be enabled for {0}.", instance.Name));
                        if (!conn.IsSysAdmin())
                            throw new ApplicationException(string.Format("To use OLE for WMI collection, a 'sysadmin' account is required for {0}.", instance.Name));
                        // Rejects any supplied WMI username or password, because the OLE path does
                        // not use them.
                        if (instance.WmiAuthToken != null && !(string.IsNullOrEmpty(instance.WmiAuthToken.Username) && string.IsNullOrEmpty(instance.WmiAuthToken.Password)))
                            throw new ApplicationException(string.Format("WMI credentials will not be used for OLE automated WMI collection for {0}.", instance.Name));
                        return;
                    }

                    try
                    {
                        var conninfo = instance.GetConnectionInfo();
                        var state = new CollectorState(conninfo, conn, instance.UseOleForWmi ? null : new WmiHelper() { Authentication = instance.WmiAuthToken });
                        var scope = state.GetWmiScope();
                        var qry = new ObjectQuery("select Name from Win32_ComputerSystem");
                        var options = new EnumerationOptions();

                        using (var searcher = new ManagementObjectSearcher(scope, qry, options))
                        {
                            // A count of zero or less is treated as a failed read.
                            if (searcher.ForEachAndDispose() <= 0)
                            {
                                _logX.DebugFormat("Failed to read Win32_ComputerSystem for {0}", instance.Name);
                                throw new ApplicationException(string.Format("An error occurred when validating Windows Management Instrumentation (WMI) connection for instance {0}", instance.Name));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionLogger.Log(_logX, "VerifyWmiConnection Exception!", ex);
                        // This also catches the ApplicationException thrown just above and wraps
                        // it a second time.
                        throw new ApplicationException(string.Format("The following error occurred when validating Windows Management Instrumentation (WMI) connection for instance {0}: {1}", instance.Name, ex.Message), ex);
                    }
                }
            }
        }

        /// <summary>
        /// Returns quietly when the instance or its name is missing. A failed ping is only logged.
        /// The connection must open, report a readable version and support monitoring. Failures are
        /// mapped to CoreException codes: authentication, other SQL errors and general errors.
        /// </summary>
        private static void VerifyInstanceConnection(Instance instance)
        {
            if (instance == null)
                return;
            if (string.IsNullOrEmpty(instance.Name))
                return;
            using (_logX.InfoCall(string.Format("VerifyInstanceConnection({0})", instance.Name)))
            {
                var hostname = SqlServerHelper.GetHostName(SqlServerHelper.NormalizeSqlServerInstanceName(instance.Name, false));
                try
                {
                    // Hosts reached through a non-TCP protocol are not pinged.
                    if (!SqlServerHelper.IsNonTcpProtocol(hostname))
                    {
                        PingHost(hostname);
                    }
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(_logX, string.Format("Failed ping of host {0} ", hostname), ex);
                }

                try
                {
                    using (ISqlConnection conn = instance.OpenConnection(false))
                    {
                        if (conn.GetState() != ConnectionState.Open)
                            throw new CoreException(CoreErrorCode.SqlServerConnectionFailure, string.Format("Failed the connection to SQL Server {0}", instance.Name));

                        SqlServerHelper.LogInstanceVersion(conn);
                        SqlServerVersion version;
                        if (!SqlServerVersion.TryRead(conn, out version))
                            throw new CoreException(CoreErrorCode.SqlServerVersionReadFailure, string.Format("Failed to read the version of SQL Server {0}", instance.Name));
                        if (!SqlServerVersion.IsFeatureSupported(ProductFeature.Monitoring, version))
                            throw new CoreException(CoreErrorCode.SqlVersionNotSupported, string.Format("SQL Server version '{0}' of '{1}' is not suppoted.", version, instance.Name));

                        instance.Clustered = SqlServerHelper.IsSqlServerClustered(conn);
                        instance.CaseSensitive = SqlServerHelper.IsSqlServerCaseSensitive(conn);
                    }
                }
                catch (ErrorCodeException)
                {
                    throw;
                }
                catch (SqlException ex)
                {
                    if (ex.IsAuthException())
                        throw new CoreException(CoreErrorCode.SqlServerAuthFailure, string.Format("Authentication failed while connecting to SQL instance {0}: {1}", instance.Name, ex.Message), ex);
                    else
                    {
                        ExceptionLogger.Log(_logX, string.Format("The following SQL exception occurred while connecting to {0} ", instance.Name), ex);
                        throw new CoreException(CoreErrorCode.SqlServerException, string.Format("The following SQL exception occurred while connecting to SQL instance {0}: {1}", instance.Name, ex.Message), ex);
                    }
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(_logX, string.Format("The following error occurred while connecting to {0} ", instance.Name), ex);
                    throw new CoreException(CoreErrorCode.GeneralError, string.Format("The following error occurred while connecting to SQL instance {0}: {1}", instance.Name, ex.Message), ex);
                }
            }
        }

#pragma warning disable 618
        /// <summary>
        /// Does nothing when ICMP ping is turned off globally or the host name is empty. Sends one
        /// ping; an unreachable network raises NetworkUnreachableException, and any other
        /// non-success status raises HostUnreachableException.
        /// </summary>
        private static void PingHost(string hostname) {
            if (CommonGlobals.DisableIcmpPing)
                return;
            if (string.IsNullOrEmpty(hostname))
                return;

            using (Ping p = new Ping())
            {
                _logX.InfoFormat("Ping {0}...", hostname);
                PingReply pr = p.Send(hostname);
                _logX.InfoFormat("Ping {0} status:{1} ({2})", hostname, pr.Status.GetDescription(), pr.Status);
                if (pr.Status != IPStatus.Success)
                {
                    if (pr.Status == IPStatus.DestinationNetworkUnreachable) {
                        throw new NetworkUnreachableException(string.Format("The network for host '{0}' is unreachable.", hostname));
                    }
                    else
                    {
                        throw new HostUnreachableException(pr.Status, string.Format("The host '{0}' is unreachable.", hostname));
                    }
                }
            }
        }
#pragma warning restore 618

        /// <summary>
        /// Throws if the record is missing or already deleted. Otherwise it deletes in the
        /// repository, drops the cache entries and then notifies EvbeRen with false.
        /// </summary>
        internal static void RemoveInstance(int instance_id)
        {
            Instance instance = RepositoryManager.p_GetInstanceByID(instance_id);
            if (instance == null)
                throw new CoreException(CoreErrorCode.FailedToFindInstance, string.Format("Failed to find the requested instance."));

            if (instance.Deleted)
                throw new CoreException(CoreErrorCode.InstanceHasAlreadyBeenRemoved, string.Format("Instance {0} has already been removed.", instance.Name));

            RepositoryManager.p_DeleteInstance(instance.ID);
            RemoveInstanceFromCache(instance);

            // Inform the product using this library of the removed instance.
            EvbeRen.SetApplicationInstance(instance.Name, false);
        }

        /// <summary>
        /// Only a deleted record can be restored. It is not re-added to the cache here, and later
        /// lookups load it from the repository. EvbeRen gets the IsRegistered value read before the
        /// restore.
        /// </summary>
        internal static void RestoreInstance(int instance_id)
        {
            Instance instance = RepositoryManager.p_GetInstanceByID(instance_id);
            if (instance == null)
                throw new CoreException(CoreErrorCode.FailedToFindInstance, string.Format("Failed to find the requested instance."));

            if (!instance.Deleted)
                throw new CoreException(CoreErrorCode.GeneralError, string.Format("Instance {0} was not removed.", instance.Name));

            RepositoryManager.p_RestoreInstance(instance.ID);

            // Inform the product using this library of the restored instance.
            EvbeRen.SetApplicationInstance(instance.Name, instance.IsRegistered);
        }

        /// <summary>
        /// EvbeRen gets the caller's instance together with IsRegistered from the repository
        /// result.
        /// </summary>
        internal static Instance UpdateInstance(Instance instance)
        {
            Instance result = RepositoryManager.p_UpdateInstance(instance);

            // Inform the product using this library of the updated instance.
            EvbeRen.SetApplicationInstance(instance, result.IsRegistered);
            return result;
        }
        #endregion

        /// <summary>
        /// One UTC timestamp per auto-registration, trimmed to the last 24 hours by
        /// AutoRegisterInstances. It is a concurrent queue because the parallel loop enqueues from
        /// many threads.
        /// </summary>
        private static ConcurrentQueue<DateTime> _autoRegistrationCounter = new ConcurrentQueue<DateTime>();

        /// <summary>
        /// Looks up the common ID by name; 0 means EvbeRen has none, so a common record is created
        /// from the product instance. UseCommonInstanceID is not checked here.
        /// </summary>
        internal static int GetUnifiedInstanceID(Instance i)
        {
            var common_Instance_id = EvbeRen.GetCommonInstanceId(i.Name);
            if (common_Instance_id == 0)
            {
                common_Instance_id = AddMissingInstance(i.ID, false);
            }
            return common_Instance_id;
        }

        /// <summary>
        /// An ID of 0 is returned as is. If no product instance has this ID, the number is treated
        /// as a common ID, and the product ID found or created by InsertProductInstace is returned.
        /// </summary>
        internal static int GetUnifiedInstanceID(int product_instance_id)
        {
            if (!UseCommonInstanceID)
                return product_instance_id;
            if (product_instance_id == 0)
                return product_instance_id;
            var i = GetInstanceFromCache(product_instance_id);
            if (i == null)
            {
                return AddMissingInstance(product_instance_id, isCommonInstance: true);
            }
            return GetUnifiedInstanceID(i);
        }

        /// <summary>
        /// isCommonInstance tells which side instanceId belongs to. False means it is a product ID,
        /// so a common record is made; true means it is a common ID, so a product record is made.
        /// </summary>
        internal static int AddMissingInstance(int instanceId, bool isCommonInstance)
        {
            if (!isCommonInstance)
                return InsertCommonInstance(instanceId);

            return InsertProductInstace(instanceId);
        }

        /// <summary>
        /// Adds a common instance only when none exists under the product instance's name. It
        /// copies ID, name, owner and location, with empty Windows-integrated credentials, and
        /// returns the new common Id.
        /// </summary>
        internal static int InsertCommonInstance (int instanceID)
        {
            Instance instance = RepositoryManager.p_GetInstanceByID(instanceID);

            var common_instance_id = EvbeRen.GetCommonInstanceId(instance.Name);
            if (common_instance_id == 0)
            {
                var dummyLiteInstance = new Instance()
                {
                    ID = instance.ID,
                    Name = instance.Name,
                    Owner = instance.Owner,
                    Location = instance.Location,
                    SqlAuthToken = new SqlServerAuthToken(String.Empty, String.Empty, SqlServerSecurityModel.WindowIntegrated)
                };

                CommonInstance common = EvbeRen.AddInstance(dummyLiteInstance);
                return common.Id;
            }
            return common_instance_id;
        }

        /// <summary>
        /// Looks up the product record by the common instance's name. If there is none, it inserts
        /// a minimal record named after it with the common ID as its ID, and returns the ID the
        /// repository reports. The new record is not cached.
        /// </summary>
        internal static int InsertProductInstace (int instanceID)
        {

            CommonInstance common = EvbeRen.GetCommonInstance(instanceID, true);
            var product_instance = RepositoryManager.p_GetInstanceByName(common.Name);
            if (product_instance == null)
            {
                var dummyLiteInstance = new Instance()
                {
                    ID = instanceID,
                    Name = common.Name,
                    SqlAuthToken = new SqlServerAuthToken(String.Empty, String.Empty, SqlServerSecurityModel.WindowIntegrated)
                };
                Instance instance = RepositoryManager.p_InsertInstance(dummyLiteInstance);
                return instance.ID;
            }
            
            return product_instance.ID;
        }

        /// <summary>
        /// A numeric string is tried first as a product ID, then as a name. For example, "12" looks
        /// up ID 12 and, if that fails, the name "12". It throws when both fail.
        /// </summary>
        internal static int GetUnifiedInstanceID(string product_instance_id)
        {
            Instance instance = null;
            int id = 0;
            if (int.TryParse(product_instance_id, out id))
            {
                instance = GetInstanceFromCache(id);
            }
            if (instance == null)
            {
                instance = GetInstanceFromCache(product_instance_id);
            }
            if (instance == null)
                throw new CoreException(CoreErrorCode.FailedToFindInstance,
                    string.Format("Failed to find a registered instance for {0}", product_instance_id));
            if (!UseCommonInstanceID)
                return instance.ID;

            return GetUnifiedInstanceID(instance);
        }

        /// <summary>
        /// Resolves the common instance, then the product instance by the same name; either missing
        /// throws FailedToFindInstance.
        /// </summary>
        internal static int GetProductInstanceID(int unified_instance_id)
        {
            if (!UseCommonInstanceID)
                return unified_instance_id;
            if (unified_instance_id == 0)
                return unified_instance_id;
            CommonInstance common = EvbeRen.GetCommonInstance(unified_instance_id, true);
            if(common==null)
                throw new CoreException(CoreErrorCode.FailedToFindInstance, 
                    string.Format("Failed to find a registered instance for {0}", unified_instance_id));
            Instance product_instance = GetInstanceFromCache(common.Name);
            if (product_instance == null)
                throw new CoreException(CoreErrorCode.FailedToFindInstance, string.Format("Failed to find registered instance {0}", common.Name));
            return product_instance.ID;
        }

        /// <summary>
        /// A numeric string is converted as a common ID, and an exception there propagates. Only a
        /// result of 0, such as from "0", falls through to a product lookup by name.
        /// </summary>
        internal static int GetProductInstanceID(string unified_instance_id)
        {
            int id = 0;
            if (int.TryParse(unified_instance_id, out id))
            {
                id = GetProductInstanceID(id);
                if (id != 0)
                    return id;
            }
            Instance product_instance = GetInstanceFromCache(unified_instance_id);
            if (product_instance == null)
                throw new CoreException(CoreErrorCode.FailedToFindInstance,
                    string.Format("Failed to find a registered instance for {0}", unified_instance_id));
            return product_instance.ID;
        }
    }
}

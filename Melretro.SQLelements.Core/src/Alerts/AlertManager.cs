/*
 * Process-wide cache and coordinator for alerts. It holds the alert definitions per metric, the
 * currently raised alerts grouped by AlertKey, and users' settings and alert subscriptions, all
 * loaded from the repository when Default is first read. Definitions raise alerts into the cache
 * through AddOrUpdateAlert and hand notifications to a work queue, and RefreshAlerts restarts
 * data-gathering jobs on a scheduler. The alert dictionary is guarded by locking the dictionary
 * itself; definitions, user settings and subscriptions are guarded by CacheLock. Both are Monitor
 * locks, so nested calls on the same thread do not block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using BlackHen.Threading;

using TracerX;

using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services.Jobs;

using RepositoryManager = Melretro.SQLelements.Core.Repository.RepositoryManager;

namespace Melretro.SQLelements.Core.Alerts
{
    class AlertManager
    {
        /// <summary>
        /// Result of AddOrUpdateAlert. None is only the starting value, since every path returns
        /// Add or Update.
        /// </summary>
        public enum CacheAction
        {
            None,
            Add,
            Update
        }

        private static Logger _logX = Logger.GetLogger("AlertManager");

        public static AlertManager _default = new AlertManager();

        /// <summary>
        /// Initialization runs under CacheLock whenever the definitions dictionary is empty, so it
        /// repeats on each access while the repository yields no definitions.
        /// </summary>
        public static AlertManager Default
        {
            get
            {
                lock (_default.CacheLock)
                {
                    if (_default._definitions.Count == 0)
                    {
                        _default.Initialize();
                    }
                }
                return _default;
            }
        }

        /// <summary>
        /// Alerts per key. Each list holds at most one alert per metric as long as alerts enter
        /// through AddOrUpdateAlert.
        /// </summary>
        private Dictionary<AlertMetrics, AlertDefinition> _definitions;
        private Dictionary<AlertKey, List<Alert>> _alerts;
        private Dictionary<int, UserSettings> _userSettings;
        private UserAlertSubscriptionCollection _subscriptions;

        /// <summary>
        /// Notification work items, with a ConcurrentLimit of 1 so they do not run concurrently.
        /// </summary>
        private WorkQueue _notifications;

        private object _cacheLock;

        private AlertManager()
        {
            _cacheLock = new object();

            _definitions = new Dictionary<AlertMetrics, AlertDefinition>();
            _alerts = new Dictionary<AlertKey, List<Alert>>();
            _userSettings = new Dictionary<int, UserSettings>();
            _subscriptions = new UserAlertSubscriptionCollection();

            _notifications = new WorkQueue() { ConcurrentLimit = 1 };
        }

        /// <summary>
        /// The repository call fills both dictionaries in place. Only users with a non-empty email
        /// address are cached. Email settings are read last, after alerts and subscriptions are
        /// loaded.
        /// </summary>
        private void Initialize()
        {
            using (_logX.InfoCall())
            {
                RepositoryManager.p_GetAlertConfiguration(_definitions, _alerts);

                lock (_cacheLock)
                {
                    _userSettings.Clear();
                    foreach (UserSettings setting in RepositoryManager.p_GetUserSettings(null))
                    {
                        if (!String.IsNullOrEmpty(setting.EmailAddress))
                        {
                            _userSettings.Add(setting.UserId, setting);
                        }
                    }
                }

                _subscriptions.Clear();
                foreach (UserAlertSubscription subscription in RepositoryManager.p_GetAlertSubscriptions(null))
                {
                    _subscriptions.Add(subscription.UserId, subscription);
                }

                ProductConfig.ReadEmailSettings();
            }
        }

        internal object CacheLock
        {
            get
            {
                return _cacheLock;
            }
        }

        internal Dictionary<int, UserSettings> UserSettings
        {
            get { return _userSettings; }
        }

        internal UserAlertSubscriptionCollection Subscriptions
        {
            get { return _subscriptions; }
        }

        /// <summary>
        /// Each tuple is (instance id, job type, metrics). The last instance-configuration job is
        /// remembered only while consecutive tuples share an instance id, so placing configuration
        /// before capacity for the same instance lets the capacity step reuse that job. A failure
        /// to start one job is logged, and the loop moves on to the next tuple.
        /// </summary>
        internal void RefreshAlerts(Services.Scheduler scheduler, List<Tuple<int, JobType, List<AlertMetrics>>> jobdata)
        {
            using (_logX.InfoCall())
            {
                if (scheduler == null)
                {
                    return;
                }

                BaseJob InstanceConfigJob = null;

                foreach (Tuple<int, JobType, List<AlertMetrics>> job in jobdata)
                {
                    try
                    {
                        if (InstanceConfigJob != null)
                        {
                            if (InstanceConfigJob.SQLInstanceID != job.Item1)
                            {
                                InstanceConfigJob = null;
                            }
                        }

                        // A capacity job whose metrics include database data or log filling up
                        // waits for a configuration job. One is started if none is remembered. If
                        // that job has no completion action yet, capacity is chained to run when
                        // it completes instead of now. If it already has a completion action, or
                        // only other metrics are listed, capacity runs immediately.
                        if(job.Item2 == JobType.GatherInstanceCapacity)
                        {
                            // check to see if we need to recreate fixed volume list
                            // Issues with add/remove volume from instance sending false vol full alerts
                            bool needFixedVolumeRefresh = true;

                            //only refresh instance config if dbs changed
                            //not if only volume changed
                            foreach (AlertMetrics metric in job.Item3)
                            {
                                if (metric == AlertMetrics.DatabaseDataGettingFull || 
                                    metric == AlertMetrics.DatabaseLogGettingFull )
                                {
                                    if (InstanceConfigJob == null)
                                    {
                                        InstanceConfigJob = (BaseJob)scheduler.RunJobOutOfBounds(job.Item1, JobType.GatherInstanceConfiguration);
                                    }
                                    if (InstanceConfigJob.OnJobCompleteAction == null)
                                    {
                                        // wait until instance config job is finished before gathering capacity
                                        // to insure fixed volumes are up to date if this is all part of the same scan
                                        needFixedVolumeRefresh = false;
                                        ((BaseJob)InstanceConfigJob).OnJobCompleteAction = () => scheduler.RunJobOutOfBounds(job.Item1, JobType.GatherInstanceCapacity);
                                        break;
                                    }
                                
                                }                            
                            }
                            if(needFixedVolumeRefresh)
                            {
                                 scheduler.RunJobOutOfBounds(job.Item1, JobType.GatherInstanceCapacity);
                            }
                        }
                        else
                        {
                            // The returned job is cast to BaseJob. A configuration job is
                            // remembered for later capacity tuples of the same instance.
                            BaseJob retval = (BaseJob)scheduler.RunJobOutOfBounds(job.Item1, job.Item2);
                            if (job.Item2 == JobType.GatherInstanceConfiguration)
                            {
                                InstanceConfigJob = retval;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _logX.ErrorFormat("Error starting job {0} for instance id {1}: {2}", job.Item2, job.Item1, e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Removes only the first alert with the metric under the key. It drops the key once the
        /// list is empty, so this[key] then returns null rather than an empty list.
        /// </summary>
        public bool RemoveAlert(AlertKey key, AlertMetrics metric)
        {
            lock (_alerts)
            {
                var alerts = this[key];
                if ((alerts == null) || (alerts.Count == 0))
                {
                    return false;
                }

                Alert alert = alerts.FirstOrDefault(a => a.Metric == metric);
                if (alert == null)
                {
                    return false;
                }

                alerts.Remove(alert);
                if (alerts.Count == 0)
                {
                    _alerts.Remove(key);
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the cached instance itself, so changes made through it affect the cache.
        /// </summary>
        public Alert FindAlert(AlertKey key, AlertMetrics metric)
        {
            lock (_alerts)
            {
                var alerts = this[key];
                if ((alerts == null) || (alerts.Count == 0))
                {
                    return null;
                }

                return alerts.FirstOrDefault(a => a.Metric == metric);
            }
        }

        /// <summary>
        /// For a new key or a new metric, the passed alert itself is stored and returned in
        /// cachedAlert. Otherwise the existing alert keeps its identity, timestamps and flags, only
        /// its severity and value are merged, and the passed alert is not stored.
        /// </summary>
        public CacheAction AddOrUpdateAlert(AlertKey key, Alert alert, out Alert cachedAlert)
        {
            CacheAction cacheAction = CacheAction.None;
            lock (_alerts)
            {
                var alerts = this[key];
                if (alerts == null)
                {
                    alerts = new List<Alert>();
                    alerts.Add(alert);
                    _alerts.Add(key, alerts);

                    cachedAlert = alert;
                    cacheAction = CacheAction.Add;
                }
                else
                {
                    Alert cached = alerts.FirstOrDefault(a => a.Metric == alert.Metric);
                    if (cached == null)
                    {
                        alerts.Add(alert);

                        cachedAlert = alert;
                        cacheAction = CacheAction.Add;
                    }
                    else
                    {
                        cached.Update(alert);

                        cachedAlert = cached;
                        cacheAction = CacheAction.Update;
                    }
                }
            }
            return cacheAction;
        }

        /// <summary>
        /// The repository clears the alerts first and returns their key, metric and id. Matching
        /// cached alerts are then marked cleared and given that id, but they stay in the cache.
        /// Returned alerts with no cached match are skipped.
        /// </summary>
        public void ClearAlerts(IEnumerable<int> alertIds)
        {
            List<AlertBase> alerts = RepositoryManager.p_ClearAlerts(alertIds);

            lock (_alerts)
            {
                foreach (AlertBase alert in alerts)
                {
                    List<Alert> cached = this[alert.Key];
                    if (cached != null)
                    {
                        Alert match = cached.FirstOrDefault(a => a.Metric == alert.Metric);
                        if (match != null)
                        {
                            match.AlertId = alert.AlertId;
                            match.IsCleared = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When email is not configured, the notification is discarded with a debug log rather than
        /// deferred.
        /// </summary>
        public void QueueAlertNotification(AlertDefinition definition, Alert alert)
        {
            using (_logX.DebugCall())
            {
                if (alert == null)
                {
                    return;
                }

                if (EMailHelper.IsEMailConfigured(CoreSettings.emailSettings))
                {
                    _notifications.Add(new AlertNotificationWorkItem(definition, alert));
                }
                else
                {
                    _logX.Debug("Dropping alert notification because email provider not configured");
                }
            }
        }

        /// <summary>
        /// Same as the single version, but all the alerts go into one work item.
        /// </summary>
        public void QueueAlertNotifications(AlertDefinition definition, List<Alert> alerts)
        {
            using (_logX.DebugCall())
            {
                if ((alerts == null) || (alerts.Count == 0))
                {
                    return;
                }

                if (EMailHelper.IsEMailConfigured(CoreSettings.emailSettings))
                {
                    _notifications.Add(new AlertNotificationWorkItem(definition, alerts));
                }
                else
                {
                    _logX.Debug("Dropping alert notification because email provider not configured");
                }
            }
        }

        /// <summary>
        /// Returns the live list, not a copy. Callers that change it lock the dictionary
        /// themselves, as the methods here do.
        /// </summary>
        public List<Alert> this[AlertKey key]
        {
            get
            {
                List<Alert> alerts = null;
                lock (_alerts)
                {
                    _alerts.TryGetValue(key, out alerts);
                }
                return alerts;
            }
        }

        public AlertDefinition this[AlertMetrics metric]
        {
            get
            {
                AlertDefinition def = null;
                lock (_cacheLock)
                {
                    _definitions.TryGetValue(metric, out def);
                }
                return def;
            }
        }

        /// <summary>
        /// Replaces any existing subscription for the user.
        /// </summary>
        internal void CacheAlertSubscriptions(UserAlertSubscription subscription)
        {
            lock (_cacheLock)
            {
                if (_subscriptions.ContainsKey(subscription.UserId))
                {
                    _subscriptions.Remove(subscription.UserId);
                }
                _subscriptions.Add(subscription.UserId, subscription);
            }
        }

        /// <summary>
        /// Does nothing when the user has no entry.
        /// </summary>
        internal void DeleteCachedAlertSubscriptions(int userId)
        {
            lock (_cacheLock)
            {
                if (_subscriptions.ContainsKey(userId))
                {
                    _subscriptions.Remove(userId);
                }
            }
        }

        /// <summary>
        /// Replaces any stored settings for the user. Unlike Initialize, it does not skip users
        /// without an email address.
        /// </summary>
        internal void CacheUserSettings(Melretro.SQLelements.Core.Repository.Data.UserSettings settings)
        {
            lock (_cacheLock)
            {
                if (_userSettings.ContainsKey(settings.UserId))
                {
                    _userSettings.Remove(settings.UserId);
                }
                _userSettings.Add(settings.UserId, settings);
            }
        }

        /// <summary>
        /// Does nothing when the user has no entry.
        /// </summary>
        internal void DeleteCachedUserSettings(int userId)
        {
            lock (_cacheLock)
            {
                if (_userSettings.ContainsKey(userId))
                {
                    _userSettings.Remove(userId);
                }
            }
        }

        /// <summary>
        /// The repository is updated even when no definition is cached for the metric. Disabling
        /// also drops every cached alert of that metric. The alert lists are scanned in parallel
        /// into a collection that is locked because several threads add to it. Each match is then
        /// removed through RemoveAlert while the dictionary lock is still held.
        /// </summary>
        internal void SetAlertEnabled(AlertMetrics metric, bool value)
        {
            RepositoryManager.p_SetAlertEnabled((Int32)metric, value);
            AlertDefinition def = this[metric];
            if (def != null)
            {
                def.MetaData.Enabled = value;
                if (value == false)
                {
                    List<Alert> clear = new List<Alert>();

                    Action<List<Alert>> action = alerts =>
                    {
                        foreach (Alert alert in alerts)
                        {
                            if (alert.Metric == metric)
                            {
                                lock (clear)
                                {
                                    clear.Add(alert);
                                }
                            }
                        }
                    };

                    lock (_alerts)
                    {
                        Parallel.ForEach(_alerts.Values, action);

                        foreach (Alert alert in clear)
                        {
                            RemoveAlert(alert.Key, alert.Metric);
                        }
                    }
                }
            }
        }
    }
}

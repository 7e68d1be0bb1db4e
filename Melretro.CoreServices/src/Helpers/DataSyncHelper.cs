/*
 * Pushes user changes to the other registered applications. Each call builds a ChangeNotification
 * (an upsert that carries the user, or a delete), serializes it to JSON once and sends it with PUT
 * to the NotifyChange endpoint of each active application, skipping the one whose abbreviation is
 * SQLcs. The methods ending in A run the same work on a background task and return at once. A
 * failed request is logged, and the loop goes on to the next application.
 */
using System;
using System.Threading.Tasks;
using Melretro.CoreServices.Common;
using Melretro.SQLelements.Common.Rest;
using Melretro.CoreServices.Repository;
using System.Collections.Generic;
using Melretro.CoreServices.Common.Extensions;
using Melretro.CoreServices.Common.Core;

namespace Melretro.CoreServices.Helpers
{
    public class DataSyncHelper
    {
        private static readonly TracerX.Logger LogX = TracerX.Logger.GetLogger("DataSyncHelper");

        /// <summary>
        /// The work runs on a background task that nobody waits on, so the caller gets no result or
        /// error from it.
        /// </summary>
        public static void NotifyUserChangedA(int userId, User user)
        {
            Task.Factory.StartNew(() =>
            {
                NotifyUserChanged(userId, user);
            });
        }

        public static void NotifyUserChanged(int userId, User user)
        {
            using(LogX.DebugCall("NotifyUserChanged"))
            {

                // Create Notification
                ChangeNotification notification = new ChangeNotification() { ResourceId = userId, ResourceType = "U", ChangeType = ChangeType.Upsert, ChangedObject = user };
                // Serialized once and reused as the request body for every application.
                String postData = notification.ToJSON();

                // Get all the active applications
                List<Application> apps = RepositoryHelper.GetApplications();
                foreach (Application app in apps)
                {
                    // Inactive applications and the one with abbreviation SQLcs are skipped; an
                    // application whose Abbreviation is null is still notified.
                    if (app.IsActive && !"SQLcs".Equals(app.Abbreviation))
                    {
                        CallNotifyChange(app, postData);
                    }
                }
            }
        }

       
        public static void NotifyUserDeletedA(int userId)
        {
            Task.Factory.StartNew(() =>
            {
                NotifyUserDeleted(userId);
            });
        }

        public static void NotifyUserDeleted(int userId)
        {
            using (LogX.DebugCall("NotifyUserDeleted"))
            {
                // Create Notification
                ChangeNotification notification = new ChangeNotification() { ResourceId = userId, ResourceType = "U", ChangeType = ChangeType.Deleted };
                String postData = notification.ToJSON();

                // Get all the active applications
                List<Application> apps = RepositoryHelper.GetApplications();
                foreach (Application app in apps)
                {
                    if (app.IsActive && !"SQLcs".Equals(app.Abbreviation))
                    {
                        CallNotifyChange(app, postData);
                    }
                }
            }
        }

        public static void CallNotifyChange(Application application, String postData)
        {
            String url = application.ServiceBaseUrl;
            // Adds the separator only when it is missing, so a base URL ending in svc or svc/ both
            // become svc/v1/NotifyChange.
            if(!url.EndsWith("/"))
            {
                url += "/";
            }

            url += "v1/NotifyChange";

            try
            {
                RestClient restClient = new RestClient(url) { Method = HttpVerb.PUT, PostData = postData };
                restClient.MakeRequest();
            }
            catch (Exception ex)
            {
                // A failed request is only logged, so the remaining applications are still notified.
                LogX.ErrorFormat("Application notification failed to '{0}': {1}", url, ex);
            }
        }
    }
}

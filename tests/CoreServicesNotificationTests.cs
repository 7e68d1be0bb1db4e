/*
 * Checks that CoreServices pushes user changes to a registered application. An HttpListener on a
 * free local port serves as that application's base URL. A background task records each
 * well-formed PUT to v1/NotifyChange in a blocking collection. The test thread creates, updates
 * and deletes one user, then waits on that collection through Receive for each notification about
 * the user in turn. Finally it replays the last notification's Authorization header against
 * CoreServices to show the token is accepted.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Melretro.CoreServices.Common.Core;
using Melretro.SQLelements.Common.Rest;
using Melretro.SQLelements.Core.CommonLayer;
using Melretro.Tests.Infrastructure;
using Xunit;

namespace Melretro.Tests
{
    [Collection("CoreServices")]
    public class CoreServicesNotificationTests
    {
        private readonly CoreServicesFixture service;

        public CoreServicesNotificationTests(CoreServicesFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// A listener registered as another application receives the notification of each user that
        /// is created (with an email), updated or deleted, as SQLelements' PUT v1/NotifyChange takes it.
        /// </summary>
        [Fact]
        public void OtherApplicationsAreNotifiedOfEachUserChange()
        {
            // HttpListener prefixes must end in a slash; the slash is trimmed again for
            // ServiceBaseUrl, so the service's "/v1/NotifyChange" lands on
            // "/Notified6/v1/NotifyChange", the path checked below.
            string url = string.Format("http://localhost:{0}/Notified6/", StandInSqlServer.FreePort());
            // The collection is shared between the listener task, which adds, and the test thread,
            // which blocks in Receive until something arrives.
            var received = new BlockingCollection<Tuple<string, ChangeNotification>>();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext context = listener.GetContext();
                        // The body is read for every request, so a request that fails the checks
                        // below is still consumed before it is answered.
                        string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                        // Anything other than a JSON PUT to the notify path is answered but not
                        // recorded, so a wrong verb, path or content type leaves Receive waiting
                        // until it times out.
                        if (context.Request.HttpMethod == "PUT" && context.Request.Url.AbsolutePath == "/Notified6/v1/NotifyChange" && context.Request.ContentType == "application/json")
                        {
                            received.Add(Tuple.Create(context.Request.Headers["Authorization"], CoreServicesFixture.Read<ChangeNotification>(body)));
                        }
                        // Closing the response sends the default status back, which lets the
                        // service's notification call complete.
                        context.Response.Close();
                    }
                });
                // Registering the application with the listener's URL is what makes the listener a
                // recipient, so it must come before the user is created.
                service.Send(HttpVerb.POST, "Applications", new CreateApplication { Name = "Notified6", Abbreviation = "NOTE6", Version = "1.0", ServiceBaseUrl = url.TrimEnd('/') });

                var user = service.Call<User>(HttpVerb.POST, "Users", new CreateUser { Name = "notified6", Type = "U", Email = "n6@example.test" });
                // Each call consumes notifications in arrival order and skips those about other
                // users, so created, updated and deleted must arrive in that order.
                ChangeNotification Next() => Receive(received, user.Id).Item2;
                var created = Next();
                service.Send(HttpVerb.PUT, "Users/" + user.Id + "?email=m6@example.test");
                var updated = Next();
                service.Send(HttpVerb.DELETE, "Users/" + user.Id);
                // The whole tuple is kept, not just the notification, because the Authorization
                // header is used further down.
                var deleted = Receive(received, user.Id);

                Assert.Equal(new object[] { "U", ChangeType.Upsert, "n6@example.test" }, new object[] { created.ResourceType, created.ChangeType, ((User)created.ChangedObject).EmailAddress });
                Assert.Equal("m6@example.test", ((User)updated.ChangedObject).EmailAddress);
                Assert.Equal(ChangeType.Deleted, deleted.Item2.ChangeType);
                // The notification carries the service's own token, signed: CoreServices itself takes it.
                service.SendAs(deleted.Item1, HttpVerb.GET, "authenticate/basic/");
                listener.Stop();
            }
        }

        /// <summary>
        /// Waits up to 20 seconds for each item and drops any whose ResourceId is another user's; a
        /// dropped item is gone for later calls too. If one 20-second wait passes empty, it throws
        /// TimeoutException.
        /// </summary>
        private static Tuple<string, ChangeNotification> Receive(BlockingCollection<Tuple<string, ChangeNotification>> received, int userId)
        {
            Tuple<string, ChangeNotification> next;
            while (received.TryTake(out next, TimeSpan.FromSeconds(20)))
            {
                if (next.Item2.ResourceId == userId) return next;
            }
            throw new TimeoutException("No notification for user " + userId);
        }
    }
}

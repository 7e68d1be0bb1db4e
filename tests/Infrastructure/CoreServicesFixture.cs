using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml.Linq;
using Melretro.CoreServices.Common.Core;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Rest;
using Xunit;

namespace Melretro.Tests.Infrastructure
{
    /// <summary>
    /// Runs CoreServices as the README starts it (mono-service, HOST pointed at a SQL stand-in) and
    /// waits until it reports that it can run; the tests call its REST API.
    /// </summary>
    public sealed class CoreServicesFixture : IDisposable
    {
        private readonly Process service;
        private readonly string workFolder;

        public CoreServicesFixture()
        {
            Sql = new StandInSqlServer();
            workFolder = Path.Combine(Path.GetTempPath(), "melretro-cs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workFolder);
            // Mono's SqlClient asks GSSAPI (gss-ntlmssp) for the integrated login, which reads its account from this file.
            string ntlmUsers = Path.Combine(workFolder, "ntlm_user");
            File.WriteAllText(ntlmUsers, "LOCAL:coreservices:secret\n");
            // A copy of the program whose settings name a free port, so a test run does not meet a
            // CoreServices already serving the default port.
            string program = Path.Combine(workFolder, "bin");
            CopyFolder(StandInSqlServer.RepoPath("Melretro.CoreServices/bin/Debug/net48"), program);
            int port = StandInSqlServer.FreePort();
            var config = XDocument.Load(Path.Combine(program, "Melretro.CoreServices.exe.config"));
            config.Descendants("setting").Single(e => (string)e.Attribute("name") == "ServicePort").Element("value").Value = port.ToString();
            config.Save(Path.Combine(program, "Melretro.CoreServices.exe.config"));
            BaseUrl = string.Format("http://localhost:{0}/EvbeRen/", port);
            service = StandInSqlServer.Start("mono", string.Format("/usr/lib/mono/4.5/mono-service.exe -d:\"{0}\" -l:\"{1}\" Melretro.CoreServices.exe HOST:{2}",
                program, Path.Combine(workFolder, "lock"), Sql.InstanceName),
                info => info.EnvironmentVariables["NTLM_USER_FILE"] = ntlmUsers);
            StandInSqlServer.WaitFor(TimeSpan.FromMinutes(3), () => Call<GetServiceStatusResponse>(HttpVerb.GET, "Status").CanRun == true);
        }

        public StandInSqlServer Sql { get; private set; }

        /// <summary>Where the bus answers, ending in a slash.</summary>
        public string BaseUrl { get; private set; }

        /// <summary>Sends the request and reads the JSON answer as T.</summary>
        public T Call<T>(HttpVerb verb, string path, object body = null)
        {
            return Read<T>(Send(verb, path, body));
        }

        /// <summary>Reads a JSON answer as T.</summary>
        public static T Read<T>(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        public string Send(HttpVerb verb, string path, object body = null)
        {
            return new RestClient(BaseUrl + path) { Method = verb, PostData = body == null ? null : body.ToJSON() }.MakeRequest();
        }

        /// <summary>Sends the request with this Authorization header (RestClient's shared standard headers carry it for this call only).</summary>
        public string SendAs(string authorization, HttpVerb verb, string path)
        {
            lock (RestClient.StandardHeaders)
            {
                RestClient.StandardHeaders[HttpRequestHeader.Authorization] = authorization;
                try
                {
                    return Send(verb, path);
                }
                finally
                {
                    RestClient.StandardHeaders.Remove(HttpRequestHeader.Authorization);
                }
            }
        }

        /// <summary>The HTTP status the request is answered with.</summary>
        public HttpStatusCode StatusOf(HttpVerb verb, string path, object body = null)
        {
            try
            {
                Send(verb, path, body);
                return HttpStatusCode.OK;
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                return ((HttpWebResponse)e.Response).StatusCode;
            }
        }

        internal static void CopyFolder(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        public void Dispose()
        {
            StandInSqlServer.Stop(service);
            Sql.Dispose();
            Directory.Delete(workFolder, true);
        }
    }

    [CollectionDefinition("CoreServices")]
    public class CoreServicesCollection : ICollectionFixture<CoreServicesFixture>
    {
    }
}

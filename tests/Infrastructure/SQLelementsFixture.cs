using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Rest;
using Melretro.SQLelements.Service.DataContracts.v1;
using Xunit;

namespace Melretro.Tests.Infrastructure
{
    /// <summary>
    /// Runs the SQLelements service as the README starts it (mono-service, HOST pointed at the SQL
    /// stand-in) beside a running CoreServices, as a copy whose settings name a free port and that
    /// CoreServices, and waits until it reports that it can run; the tests call its REST API.
    /// </summary>
    public sealed class SQLelementsFixture : IDisposable
    {
        private readonly string workFolder;
        private readonly string program;
        private readonly string ntlmUsers;
        private readonly string repositoryHost;
        private Process service;

        public SQLelementsFixture() : this(null)
        {
        }

        /// <param name="repositoryHost">The SQL stand-in that holds the service's repository (by default CoreServices' own).</param>
        internal SQLelementsFixture(string repositoryHost)
        {
            CoreServices = new CoreServicesFixture();
            this.repositoryHost = repositoryHost ?? CoreServices.Sql.InstanceName;
            workFolder = Path.Combine(Path.GetTempPath(), "melretro-se-" + Guid.NewGuid().ToString("N"));
            program = Path.Combine(workFolder, "bin");
            // Mono's SqlClient asks GSSAPI (gss-ntlmssp) for the integrated login, which reads its account from this file.
            ntlmUsers = Path.Combine(workFolder, "ntlm_user");
            CoreServicesFixture.CopyFolder(StandInSqlServer.RepoPath("Melretro.SQLelements.Service/bin/Debug/net48"), program);
            File.WriteAllText(ntlmUsers, "LOCAL:sqlelements:secret\n");
            int port = StandInSqlServer.FreePort();
            string configFile = Path.Combine(program, "Melretro.SQLelements.Service.exe.config");
            var config = XDocument.Load(configFile);
            Func<string, XElement> value = name => config.Descendants("setting").Single(e => (string)e.Attribute("name") == name).Element("value");
            value("DefaultUrlPort").Value = port.ToString();
            value("CoreServicesBaseUrl").Value = CoreServices.BaseUrl.TrimEnd('/');
            // The heartbeat logs its pings at the verbose level.
            config.Root.Element("configSections").AddAfterSelf(new XElement("appSettings",
                new XElement("add", new XAttribute("key", "TracerX.FileTraceLevel"), new XAttribute("value", "Verbose"))));
            config.Save(configFile);
            BaseUrl = string.Format("http://{0}:{1}/SQLelements/", Dns.GetHostName(), port);
            Start();
        }

        public CoreServicesFixture CoreServices { get; private set; }

        /// <summary>Where the service answers (its CoreSettings.BaseUrl), ending in a slash: v1/… and v2/… follow.</summary>
        public string BaseUrl { get; private set; }

        private void Start()
        {
            service = StandInSqlServer.Start("mono", string.Format("/usr/lib/mono/4.5/mono-service.exe -d:\"{0}\" -l:\"{1}\" Melretro.SQLelements.Service.exe HOST:{2}",
                program, Path.Combine(workFolder, Guid.NewGuid().ToString("N") + ".lock"), repositoryHost),
                info => info.EnvironmentVariables["NTLM_USER_FILE"] = ntlmUsers);
            StandInSqlServer.WaitFor(TimeSpan.FromMinutes(3), () => Call<GetServiceStatusResponse>(HttpVerb.GET, "v1/GetServiceStatus").CanRun == true);
        }

        /// <summary>Ends the service's process and starts it again from the same folder.</summary>
        public void Restart()
        {
            StandInSqlServer.Stop(service);
            Start();
        }

        /// <summary>Sends the request and reads the JSON answer as T.</summary>
        public T Call<T>(HttpVerb verb, string path, object body = null)
        {
            return CoreServicesFixture.Read<T>(Send(verb, path, body));
        }

        public string Send(HttpVerb verb, string path, object body = null)
        {
            return new RestClient(BaseUrl + path) { Method = verb, PostData = body == null ? null : body.ToJSON() }.MakeRequest();
        }

        /// <summary>The HTTP status and the JSON error message a failing request is answered with.</summary>
        public Tuple<HttpStatusCode, string> Failure(HttpVerb verb, string path, object body = null)
        {
            var error = Assert.Throws<WebException>(() => Send(verb, path, body));
            var response = (HttpWebResponse)error.Response;
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return Tuple.Create(response.StatusCode, CoreServicesFixture.Read<string>(reader.ReadToEnd()));
            }
        }

        /// <summary>What the service has logged so far.</summary>
        public string Log()
        {
            using (var stream = new FileStream(Path.Combine(program, "Logs", "Melretro.SQLelements.Service.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public void Dispose()
        {
            StandInSqlServer.Stop(service);
            CoreServices.Dispose();
            Directory.Delete(workFolder, true);
        }
    }

    [CollectionDefinition("SQLelements")]
    public class SQLelementsCollection : ICollectionFixture<SQLelementsFixture>
    {
    }
}

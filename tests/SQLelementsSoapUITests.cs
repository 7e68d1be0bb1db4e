/*
 * Checks the descriptions the service generates of its public v1 operations. These are the test
 * project files with their properties, test cases and missing-cases CSV, and the WADL document,
 * both answered and written to disk. Operations reflects over the public interfaces to list "VERB
 * - Name" for each method, and each description must match that sorted list. Each test gets its
 * own temporary folder, created in the constructor and deleted in Dispose, and File writes its
 * inputs there.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel.Web;
using System.Xml.Linq;
using Melretro.SQLelements.Common.Rest;
using Melretro.SQLelements.Service.Web;
using Melretro.Tests.Infrastructure;
using Xunit;

namespace Melretro.Tests
{
    [Collection("SQLelements")]
    public class SQLelementsSoapUITests : IDisposable
    {
        private readonly SQLelementsFixture service;
        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets a folder with a fresh
        /// GUID.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "melretro-soapui-" + Guid.NewGuid().ToString("N"));

        public SQLelementsSoapUITests(SQLelementsFixture service)
        {
            this.service = service;
            // The project folder must exist beforehand, since writing to a missing path fails, as
            // MissingPathsAnswerWithTheirError shows.
            Directory.CreateDirectory(Path.Combine(folder, "project"));
        }

        public void Dispose()
        {
            // Deletes the folder recursively, together with everything the service wrote into it.
            Directory.Delete(folder, true);
        }

        /// <summary>"GET - GetVersion" for each operation of the public v1 interfaces.</summary>
        private static string[] Operations()
        {
            // Both sides of each assert are sorted the same way, so the order in which methods are
            // found does not matter.
            return WebService.GetPublicInterfaces(1).SelectMany(t => t.GetMethods())
                .Select(m => m.GetCustomAttribute<WebInvokeAttribute>().Method + " - " + m.Name).OrderBy(n => n).ToArray();
        }

        private string File(string name, string text)
        {
            string path = Path.Combine(folder, name);
            System.IO.File.WriteAllText(path, text);
            // Returns the escaped path, ready to append to a query string.
            return Uri.EscapeDataString(path);
        }

        /// <summary>
        /// WriteTestProjectFiles writes a SoapUI project of every public operation with its properties,
        /// the test cases (those of the input CSV with their IDs) and the CSV of the cases missing from it;
        /// GetWadl answers, and WriteWadl writes, a resource and method for each operation.
        /// </summary>
        [Fact]
        public void TestProjectAndWadlDescribeEveryPublicOperation()
        {
            string project = Path.Combine(folder, "project");
            string output = Path.Combine(folder, "missing.csv");
            // Inputs: one property, and a cases CSV that names only GetVersion, with the ID TC9.
            service.Send(HttpVerb.GET, "v1/WriteTestProjectFiles?path=" + Uri.EscapeDataString(project)
                + "&propertiesFilename=" + File("test.properties", "elements.one.instance={\"SQLServerName\":\"ONE\"}\n")
                + "&input_rally_testcase_csv=" + File("cases.csv", "Formatted ID,Name\nTC9,REST - GetVersion\n")
                + "&output_rally_testcase_csv=" + Uri.EscapeDataString(output));

            XNamespace con = "http://eviware.com/soapui/config";
            // The method elements of every XML file under SQLelements, sorted, must equal the
            // operation list, with none missing and none extra.
            Assert.Equal(Operations(), Directory.GetFiles(Path.Combine(project, "SQLelements"), "*.xml").Select(XDocument.Load)
                .SelectMany(d => d.Descendants(con + "method")).Select(m => (string)m.Attribute("name")).OrderBy(n => n).ToArray());
            Assert.Contains(XDocument.Load(Path.Combine(project, "settings.xml")).Descendants(con + "name"), n => n.Value == "elements.one.instance");
            // The input case's ID becomes the description of GetVersion's test case.
            Assert.Equal("TC9", XDocument.Load(Path.Combine(project, "TestSQLelements", "GetVersion.xml")).Root.Element(con + "description").Value);
            string missing = System.IO.File.ReadAllText(output);
            // The output CSV lists, quoted, cases absent from the input, and leaves out
            // GetVersion, which the input had.
            Assert.Contains("\"REST - GetSQLInstance_one\"", missing);
            Assert.DoesNotContain("REST - GetVersion", missing);

            string wadl = service.Call<string>(HttpVerb.GET, "v1/GetWadl");
            XNamespace w = "http://wadl.dev.java.net/2009/02";
            // Each WADL method carries the verb as name and the operation as id, which gives the
            // same "VERB - Name" strings.
            Assert.Equal(Operations(), XDocument.Parse(wadl).Descendants(w + "method")
                .Select(m => m.Attribute("name").Value + " - " + m.Attribute("id").Value).OrderBy(n => n).ToArray());
            service.Send(HttpVerb.PUT, "v1/WriteWadl?path=" + Uri.EscapeDataString(Path.Combine(folder, "v1.wadl")));
            // The written file holds exactly the answered WADL text.
            Assert.Equal(wadl, System.IO.File.ReadAllText(Path.Combine(folder, "v1.wadl")));
        }

        [Fact]
        public void MissingPathsAnswerWithTheirError()
        {
            string missing = Path.Combine(folder, "missing");
            // Neither operation creates a missing folder: both answer 500, the project call with
            // an exact message and the WADL call with one naming the path.
            var project = service.Failure(HttpVerb.GET, "v1/WriteTestProjectFiles?path=" + Uri.EscapeDataString(missing));
            var wadl = service.Failure(HttpVerb.PUT, "v1/WriteWadl?path=" + Uri.EscapeDataString(Path.Combine(missing, "v1.wadl")));

            Assert.Equal(Tuple.Create(HttpStatusCode.InternalServerError, "Failed to find path " + missing), project);
            Assert.Equal(HttpStatusCode.InternalServerError, wadl.Item1);
            Assert.Contains(missing, wadl.Item2);
        }
    }
}

/*
 * Builds a SoapUI composite project on disk from the service's public web interfaces, an optional
 * key=value properties file and an optional CSV of test case IDs. WriteProjectFiles is the only
 * entry point and runs the steps in a fixed order. It clears the output folders, loads the CSV,
 * writes the project settings and caches the properties in _mapProperties. It then writes one
 * resource file per attributed method, filling _methodMap, and generates test cases from the
 * instance properties. Each test case is recorded in _orderTestCases, _testCaseIdMap and
 * _methodsTested. Finally it writes a CSV of cases that had no ID and a list of mapped methods
 * that received no test case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Web;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Xml;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;
using Microsoft.VisualBasic.FileIO;
using StringExtensions = Melretro.SQLelements.Common.Extensions.StringExtensions;

namespace Melretro.SQLelements.Service.SoapUI
{
    /// <summary>
    /// All state sits in instance fields shared by the private writers. _methodMap, _methodsTested
    /// and _mapProperties are initialised once per instance, while _orderTestCases and
    /// _testCaseIdMap are replaced on each WriteProjectFiles call.
    /// </summary>
    internal class SoapUIHelper
    {
        /// <summary>
        /// One entry of _testCaseIdMap. ID is filled from the CSV; MethodName and Property are
        /// filled only for generated cases that had no CSV row, and feed the description column of
        /// the output CSV.
        /// </summary>
        private class TestCaseInfo
        {
            public string ID { get; set; }
            public string MethodName { get; set; }
            public string Property { get; set; }
        }

        /// <summary>
        /// Every element is written with prefix "con" in this namespace, as the target file format
        /// expects.
        /// </summary>
        public const string NS = "http://eviware.com/soapui/config";
        /// <summary>
        /// Namespace used for the xsi:type attribute on the interface and the xsi:nil attributes in
        /// representations.
        /// </summary>
        public const string XSINS = "http://www.w3.org/2001/XMLSchema-instance";
        public const string NS_PREFIX = "con";
        /// <summary>
        /// Method name to MethodInfo, filled by WriteResourceFiles for methods carrying both
        /// WebInvoke and Description attributes. Dictionary.Add throws ArgumentException if two
        /// such methods share a name, and the fixed-name lookups below throw KeyNotFoundException
        /// when a name is absent.
        /// </summary>
        Dictionary<string, MethodInfo> _methodMap = new Dictionary<string, MethodInfo>();
        /// <summary>
        /// Names of methods that got at least one test case, kept unique by WriteTestCase; compared
        /// against _methodMap keys to produce MethodsNotTested.txt.
        /// </summary>
        List<string> _methodsTested = new List<string>();
        /// <summary>
        /// Used both to filter the CSV Name column and to build the map key from a test case name,
        /// so a case named "AddSQLInstance_prod" matches the CSV name "REST - AddSQLInstance_prod".
        /// </summary>
        private const string REST_TEST_CASE_PREFIX = "REST - ";
        /// <summary>
        /// Test case filenames in the order they were written; becomes element.order inside the
        /// test case folder, so the write order is the listed order.
        /// </summary>
        private List<string> _orderTestCases;
        /// <summary>
        /// Keyed by the prefixed test case name; holds CSV rows plus every generated case that had
        /// no row.
        /// </summary>
        private Dictionary<string, TestCaseInfo> _testCaseIdMap;
        /// <summary>
        /// Key/value pairs from the properties file; the first value seen for a key is kept.
        /// GetCsvDescription reads it.
        /// </summary>
        private Dictionary<string, string> _mapProperties = new Dictionary<string, string>();

        /// <summary>
        /// The path must be a non-empty, existing directory, otherwise ApplicationException is
        /// thrown. The other arguments may be null or empty: no properties file gives only the
        /// default endpoint and no generated test cases, no input CSV gives an empty ID map, and no
        /// output CSV skips that file.
        /// </summary>
        public void WriteProjectFiles(string path, string propertiesFilename
            , string input_rally_testcase_csv, string output_rally_testcase_csv)
        {

            if (String.IsNullOrEmpty(path))
            {
                throw new System.ApplicationException("The given path is not valid");
            }
            if (!Directory.Exists(path))
            {
                throw new System.ApplicationException(String.Format("Failed to find path {0}", path));
            }

            // The root element.order lists these two folder names, resources first, then test
            // cases.
            string pathResources = Path.Combine(path, "SQLelements");
            string pathTestCases = Path.Combine(path, "TestSQLelements");
            string fileOrder = Path.Combine(path, "element.order");
            string fileSettings = Path.Combine(path, "settings.xml");

            // Ensures both folders exist and removes their element.order and top-level XML files,
            // so no stale resource or test case files remain.
            this.InitFolder(pathResources);
            this.InitFolder(pathTestCases);
            if (File.Exists(fileOrder))
            {
                File.Delete(fileOrder);
            }
            if (File.Exists(fileSettings))
            {
                File.Delete(fileSettings);
            }

            // Reset before any test case is written, because WriteTestCase appends to it.
            _orderTestCases = new List<string>();
            LoadTestCaseCsv(input_rally_testcase_csv);

            // Must run before the test cases are generated: it fills _mapProperties, which
            // GetCsvDescription reads when the missing-cases CSV is written.
            WriteProjectSettingsFile(fileSettings, propertiesFilename);
            using (StreamWriter sw = File.CreateText(fileOrder))
            {
                sw.WriteLine(Path.GetFileName(pathResources));
                sw.WriteLine(Path.GetFileName(pathTestCases));
            }
            // Fills _methodMap; everything after this indexes that map by method name, so this
            // call has to come before WriteTestCaseFiles.
            WriteResourceFiles(pathResources, Web.WebService.GetPublicInterfaces(1));
            WriteTestCaseFiles(pathTestCases, propertiesFilename);
            // Runs after test case generation, because WriteTestCase adds the generated cases that
            // had no CSV row, and those are the rows this writes.
            WriteTestCasesMissingFromCsv(output_rally_testcase_csv);
            // Runs last, once _methodsTested holds every method used by a generated case.
            WriteMethodsNotTested(path);
        }

        /// <summary>
        /// Writes out a file (MethodsNotTested.txt) with the methods which do not appear to have a corresponding test case
        /// </summary>
        /// <param name="path"></param>
        private void WriteMethodsNotTested(string path)
        {
            // Keys of _methodMap are MethodInfo.Name values, the same strings WriteTestCase adds
            // to _methodsTested, so the exact-match Contains check lines up.
            string filename = Path.Combine(path, "MethodsNotTested.txt");
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }
            using (StreamWriter sw = File.CreateText(filename))
            {
                foreach (KeyValuePair<string, MethodInfo> item in _methodMap)
                {
                    if (!_methodsTested.Contains(item.Key))
                    {
                        sw.WriteLine(item.Key.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Loads the Rest test case(s) and their associated Rally ID from an csv file. The csv file
        /// is exported out of Rally. 
        /// </summary>
        /// <param name="filename"></param>
        private void LoadTestCaseCsv(string filename)
        {
            // Created even when no file is given, so WriteTestCase can always look up and add
            // entries.
            _testCaseIdMap = new Dictionary<string, TestCaseInfo>();
            if (String.IsNullOrEmpty(filename))
            {
                return;
            }
            if (!File.Exists(filename))
            {
                throw new System.ApplicationException(String.Format("Failed to find csv file {0}", filename));
            }

            using (TextFieldParser parser = new TextFieldParser(filename))
            {
                // Comma-delimited parsing via TextFieldParser, which also handles quoted fields
                // such as names containing commas.
                parser.SetDelimiters(new string[]{","});

                string[] fields = null;
                int fieldIndex_ID = -1;
                int fieldIndex_REST = -1;

                // A file with no lines at all is rejected before the header is read.
                if (parser.EndOfData)
                {
                    throw new System.ApplicationException(
                        String.Format("File {0} is empty."
                            , filename));
                }
                    
                fields = parser.ReadFields();

                // Read in the header row so we can determine the fields (columns) we want to save off.
                if (fields.IsNullOrEmpty())
                {
                    throw new ApplicationException(
                        String.Format("File {0} did not have a header line.", filename));
                }

                // Header columns are found by exact name, so column order in the export doesn't
                // matter; a missing column is caught by the -1 checks below.
                fieldIndex_ID = fields.IndexOf("Formatted ID");
                fieldIndex_REST = fields.IndexOf("Name");

                if (-1 == fieldIndex_ID)
                {
                    throw new System.ApplicationException(
                        String.Format("File {0} did not have a 'Formatted ID' column."
                            , filename));
                }
                if (-1 == fieldIndex_REST)
                {
                    throw new System.ApplicationException(
                        String.Format("File {0} did not have a 'Name' column."
                            , filename));
                }

                while (!parser.EndOfData)
                {
                    fields = parser.ReadFields();
                    // Rows are skipped if they are too short for either column, if the Name
                    // doesn't start with "REST - " (case-sensitive), or if the Name was already
                    // seen. For example, a row with Name "REST - GetSQLInstance_prod" and ID "X1"
                    // maps that name to ID X1, and a later row with the same Name is ignored.
                    if (fields.IsValidIndex(fieldIndex_ID) && fields.IsValidIndex(fieldIndex_REST)
                        && fields[fieldIndex_REST].StartsWith(REST_TEST_CASE_PREFIX) 
                        && !_testCaseIdMap.ContainsKey(fields[fieldIndex_REST])
                    )
                    {
                        // Only the ID is stored; MethodName and Property stay null for CSV-loaded
                        // entries.
                        _testCaseIdMap.Add(fields[fieldIndex_REST], new TestCaseInfo() { ID = fields[fieldIndex_ID] });
                    }
                }
            }
        }

        /// <summary>
        /// Writes out a file containing the Rest test case(s) that do not exist in the csv file. The csv file
        /// is exported out of Rally. This makes it easier to add them to Rally.
        /// </summary>
        /// <param name="filename"></param>
        private void WriteTestCasesMissingFromCsv(string filename)
        {
            // No output filename means the caller doesn't want this file.
            if (String.IsNullOrEmpty(filename))
            {
                return;
            }

            if (File.Exists(filename))
            {
                File.Delete(filename);
            }
            using (StreamWriter sw = File.CreateText(filename))
            {
                sw.WriteLine("\"Display Color\",Ready,Name,Description,Notes,Owner,\"Test Folder\",Objective,Type,Method,Priority,Risk,Package,\"Pre Conditions\",\"Post Conditions\",\"Validation Input\",\"Validation Expected Result\",\"Last Verdict\",\"Last Build\",\"Last Run\",\"Automation Status\"");
                // Entries with an empty ID are the generated cases added by WriteTestCase, plus
                // any CSV row whose ID cell was blank.
                foreach (KeyValuePair<string, TestCaseInfo> item in _testCaseIdMap)
                {
                    if (String.IsNullOrEmpty(item.Value.ID))
                    {
                        // One row per case under the header above. The name and the multi-line
                        // description are quoted, and the remaining columns are the same fixed
                        // values for every row.
                        sw.WriteLine(String.Format(",TRUE,\"{0}\",\"{1}\",,\"test.owner@mail.example\",TF1288,,\"BVT\",\"Automated\",Important,High,,,,,,,,,", item.Key, GetCsvDescription(item.Value)));
                    }
                }
            }
        }

        /// <summary>
        /// Builds a newline-separated description from the method name, the property name and that
        /// property's value from the settings file, doubling quotes so the text fits inside a
        /// quoted CSV field. For example, MethodName "AddSQLInstance" and Property
        /// "elements.prod.instance=srv1" give three lines: AddSQLInstance, elements.prod.instance,
        /// srv1.
        /// </summary>
        private string GetCsvDescription(TestCaseInfo tci)
        {
            if (null == tci)
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder();
            if (!String.IsNullOrEmpty(tci.MethodName))
            {
                sb.AppendLine(tci.MethodName);
            }
            if (!String.IsNullOrEmpty(tci.Property))
            {
                sb.AppendLine(tci.Property.Replace("\"","\"\""));
            }
            // Property is the prop passed to WriteTestCase; an empty prop matches no key, because
            // WriteProjectSettingsFile never stores an empty key.
            if (_mapProperties.ContainsKey(tci.Property))
            {
                sb.AppendLine(_mapProperties[tci.Property].Replace("\"","\"\""));
            }
            return sb.ToString() ;
        }

        /// <summary>
        /// Writes the test suite's settings.xml, then all generated test cases, then element.order
        /// for the suite. CA2202 is suppressed for the nested using blocks around the StreamWriter
        /// and the XmlWriter that wraps it.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2202:DoNotDisposeObjectsMultipleTimes")]
        private void WriteTestCaseFiles(string path, string propertiesFilename)
        {
            // Create the settings.xml (SoapUI project) file for the test cases
            string filename = Path.Combine(path, "settings.xml");
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }
            using (StreamWriter sw = File.CreateText(filename))
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                using (XmlWriter writer = XmlWriter.Create(sw, settings))
                {
                    writer.WriteStartDocument();
                    // The suite element holds only empty settings, properties and report
                    // parameters plus a run type; the cases themselves are separate files.
                    writer.WriteStartElement(NS_PREFIX, "testSuite", NS);
                    writer.WriteAttributeString("name", "TestSQLelements");
                    writer.WriteStartElement(NS_PREFIX, "settings", NS);
                    writer.WriteEndElement();
                    writer.WriteStartElement(NS_PREFIX, "runType", NS);
                    // SEQUENTIAL matters for the ordering relied on in WriteTestCasesFromProps,
                    // where the wait case only helps if cases run one after another in
                    // element.order order.
                    writer.WriteValue("SEQUENTIAL");
                    writer.WriteEndElement();
                    writer.WriteStartElement(NS_PREFIX, "properties", NS);
                    writer.WriteEndElement();
                    writer.WriteStartElement(NS_PREFIX, "reportParameters", NS);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }

            // Fills _orderTestCases; element.order below can only be written after this.
            WriteTestCasesFromProps(path, propertiesFilename);

            {
                // Lists every generated test case filename in the order written, which sets the
                // suite's case order.
                string filenameOrder = Path.Combine(path, "element.order");
                if (File.Exists(filenameOrder))
                {
                    File.Delete(filenameOrder);
                }
                using (StreamWriter sw2 = File.CreateText(filenameOrder))
                {
                    // An empty list, for example when no properties file was given, yields an
                    // empty element.order.
                    foreach (string item in _orderTestCases)
                    {
                        sw2.WriteLine(item);
                    }
                }
            }
        }

        /// <summary>
        /// Generates the cases in phases. For each instance it writes validate, add and run job
        /// cases. It then adds one wait case and, for each instance, the get and get-by-ID cases.
        /// Next come the GET cases without query parameters, and finally, for each instance, the
        /// unregister and remove cases.
        /// </summary>
        private void WriteTestCasesFromProps(string path, string propertiesFilename)
        {
            if (string.IsNullOrEmpty(propertiesFilename))
            {
                return;
            }
            // Keeps whole lines; the key is cut out again with IndexOf('=') wherever it is used.
            List<string> _instanceProps = new List<string>();
            // Throws if the named file doesn't exist; an empty name has already returned above.
            string[] lines = System.IO.File.ReadAllLines(propertiesFilename);
            string key;
            foreach (string line in lines)
            {
                if (line.Contains('='))
                {
                    if (line.StartsWith("novice.") || line.StartsWith("elements.", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The key is the text before the first '='. "elements.prod.instance=srv1"
                        // qualifies, while "elements.prod.name=x" or "other.instance=y" do not.
                        // "novice." is matched case-sensitively and "elements."
                        // case-insensitively.
                        key = line.Substring(0, line.IndexOf('='));
                        if (!String.IsNullOrEmpty(key) && key.EndsWith(".instance"))
                        {
                            _instanceProps.Add(line);
                        }
                    }
                }
            }

            // AddSQLInstance test cases for all instances
            foreach (string prop in _instanceProps)
            {
                // The first pass creates each instance's setup cases, before the wait case and any
                // case that reads the instance.
                WriteTestCasesForInstanceInit(path, prop.Substring(0, prop.IndexOf('=')));
            }

            // There are two unregister/addinstance test cases that remove an instance and then add it again.
            // If the test cases are not both written out AND they run asynchronously they will fail because
            // RegisterSQLInstance will be called before UnregisterSQLInstance has finished causing the test 
            // to fail.
            //
            // A fake test case in the middle will delay the remaining tests from running... but only long enough to 
            // let the unregister complete.
            WriteWaitForRunningJobsTestCase(path, "_WaitForAllJobs");

            // GetSQLInstance test cases for all instances
            foreach (string prop in _instanceProps)
            {
                // Runs after the wait case, so these reads come after the add and run-job cases of
                // every instance.
                WriteTestCasesForInstance(path, prop.Substring(0, prop.IndexOf('=')));
            }

            // Written once, not per instance, since these calls take no instance or database ID.
            WriteGetNoParmsTestCases(path);

            // Test "get by sql instance id" resource calls for all instances
            foreach (string prop in _instanceProps)
            {
                // The unregister and remove cases are excluded from
                // WriteGetBySQLInstanceIDTestCases and written here, after every other case, so
                // they come last in element.order.
                WriteGetBySQLInstanceIDTestCase(path, prop.Substring(0, prop.IndexOf('=')), _methodMap["UnregisterSQLInstance"], "UnregisterSQLInstance");
                WriteGetBySQLInstanceIDTestCase(path, prop.Substring(0, prop.IndexOf('=')), _methodMap["RemoveSQLInstance"], "RemoveSQLInstance");
            }
        }

        /// <summary>
        /// Writes the GetRunningJobs case: a REST call, a JSON validation and a step that waits for
        /// an empty response, both checks pointing at the REST step by its StepName. The name gets
        /// the suffix appended, for example "GetRunningJobs_WaitForAllJobs".
        /// </summary>
        private void WriteWaitForRunningJobsTestCase(string path, string suffix)
        {
            string testCaseName = "GetRunningJobs";
            SoapUITestCase tc = new SoapUITestCase()
            {
                Name = testCaseName + suffix
            };
            int step = 0;
            // Throws KeyNotFoundException if GetRunningJobs was not among the mapped methods.
            MethodInfo m = _methodMap[testCaseName];

            SoapUITestStepRest test1 = new SoapUITestStepRest()
            {
                Order = ++step
                ,
                TestCase = tc
                ,
                MethodInfo = m
            };
            tc.AddStep(test1);

            tc.AddStep(new SoapUITestStepGroovyValidateJson()
            {
                Order = ++step
                ,
                TestCase = tc
                ,
                MethodInfo = m
                ,
                ValidateRequestName = test1.StepName
            });

            // This third step is what makes the case a delay rather than a plain check.
            tc.AddStep(new SoapUITestStepGroovyWaitForEmptyResponse()
            {
                Order = ++step
                ,
                TestCase = tc
                ,
                MethodInfo = m
                ,
                ValidateRequestName = test1.StepName
            });

            WriteTestCase(path, tc, m);
        }

        /// <summary>
        /// Used for cases without an instance property; an empty string keeps GetCsvDescription
        /// from adding property lines.
        /// </summary>
        private void WriteTestCase(string path, SoapUITestCase testCase, MethodInfo m)
        {
            WriteTestCase(path, testCase, m, string.Empty);
        }
        
        /// <summary>
        /// Writes the case and does the shared bookkeeping that every generated case needs. It
        /// attaches the CSV ID when one exists, otherwise registers the case for the missing-cases
        /// CSV. It then records the filename for element.order and the method as tested.
        /// </summary>
        private void WriteTestCase(string path, SoapUITestCase testCase, MethodInfo m, string prop)
        {
            TestCaseInfo tci = null;
            // The lookup key is the prefixed name, matching how CSV rows were stored in
            // LoadTestCaseCsv.
            if (_testCaseIdMap.TryGetValue(REST_TEST_CASE_PREFIX + testCase.Name, out tci))
            {
                testCase.TestCaseID = tci.ID;
            }
            else
            {
                // The case is registered with its method and property so GetCsvDescription can
                // describe it later; its empty ID marks it for WriteTestCasesMissingFromCsv.
                _testCaseIdMap.Add(REST_TEST_CASE_PREFIX + testCase.Name, new TestCaseInfo() { Property = prop, MethodName = m.Name });
            }
            // The filename is recorded after the write, so element.order lists cases in exactly
            // the order they were written.
            testCase.Write(path);
            _orderTestCases.Add(testCase.TestCaseFilename);
            // Keeps _methodsTested free of duplicates when several cases use the same method.
            if (null != m && !_methodsTested.Contains(m.Name))
            {
                _methodsTested.Add(m.Name);
            }
        }

        /// <summary>
        /// Order for one instance: validate the connection, add the instance, then run a job
        /// against it.
        /// </summary>
        private void WriteTestCasesForInstanceInit(string path, string prop)
        {
            this.WriteValidateSQLInstanceTestCase(path, prop);
            this.WriteAddSQLInstanceTestCase(path, prop);
            this.WriteRunJobSQLInstanceTestCase(path, prop);
        }

        private void WriteTestCasesForInstance(string path, string prop)
        {
            this.WriteGetSQLInstanceTestCase(path, prop);

            this.WriteGetBySQLInstanceIDTestCases(path, prop);
        }

        /// <summary>
        /// The request body is a project property expansion. For prop "elements.prod.instance" the
        /// body is "${#Project#elements.prod.instance}" and the case is named
        /// "ValidateSQLInstanceConnection_prod".
        /// </summary>
        private void WriteValidateSQLInstanceTestCase(string path, string prop)
        {
            string testCaseName = ("ValidateSQLInstanceConnection");
            // Goes through the name-first WriteTestCase overload, which looks the method up by the
            // same name, so the name must be a key in _methodMap.
            WriteTestCase(testCaseName, path, prop, "${" + string.Format("#Project#{0}", prop) + "}");
        }

        private void WriteAddSQLInstanceTestCase(string path, string prop)
        {
            string testCaseName = ("AddSQLInstance");
            WriteTestCase(testCaseName, path, prop, "${" + string.Format("#Project#{0}", prop) + "}");
        }

        /// <summary>
        /// Goes through the get-by-ID path, so a RunJob case is written only if its UriTemplate has
        /// a query with instance_id or database_id.
        /// </summary>
        private void WriteRunJobSQLInstanceTestCase(string path, string prop)
        {
            WriteGetBySQLInstanceIDTestCase(path, prop, _methodMap["RunJob"], "RunJob");
        }

        /// <summary>
        /// For every mapped method whose UriTemplate has no query and whose verb is GET
        /// (case-insensitive), writes a two-step case named after the method: the call plus a JSON
        /// validation.
        /// </summary>
        private void WriteGetNoParmsTestCases(string path)
        {
            foreach (KeyValuePair<string, MethodInfo> item in _methodMap)
            {
                if (String.IsNullOrEmpty(item.Key))
                {
                    continue;
                }
                WebInvokeAttribute wia = item.Value.GetCustomAttribute<WebInvokeAttribute>();
                // The attribute is never null here, since only methods with a WebInvoke attribute
                // enter _methodMap.
                if (wia.UriTemplate.Contains('?'))
                {
                    continue;
                }
                // A null Method compares unequal to "GET", so such methods are skipped as well.
                if (0 != string.Compare(wia.Method, "GET", true))
                {
                    continue;
                }
                SoapUITestCase tc = new SoapUITestCase()
                {
                    Name = item.Key
                };
                int step = 0;
                SoapUITestStepRest test1 = new SoapUITestStepRest()
                {
                    Order = ++step
                    ,
                    TestCase = tc
                    ,
                    MethodInfo = item.Value
                };
                tc.AddStep(test1);

                tc.AddStep(new SoapUITestStepGroovyValidateJson()
                {
                    Order = ++step
                    ,
                    TestCase = tc
                    ,
                    MethodInfo = item.Value
                    ,
                    ValidateRequestName = test1.StepName
                });
                WriteTestCase(path, tc, item.Value);
            }
        }

        /// <summary>
        /// Write SoapUI test cases to request databases/files for a SQL instance
        /// </summary>
        /// <param name="path"></param>
        /// <param name="prop"></param>
        private void WriteGetBySQLInstanceIDTestCases(string path, string prop)
        {
            // Writes get-by-ID cases for all mapped methods except the four that are written
            // elsewhere. The query-parameter check is done inside WriteGetBySQLInstanceIDTestCase,
            // so most methods fall out there.
            foreach (KeyValuePair<string, MethodInfo> item in _methodMap)
            {
                if (String.IsNullOrEmpty(item.Key))
                {
                    continue;
                }
                // GetSQLInstance has its own case; RunJob is written in the setup phase, and the
                // remove and unregister cases come at the very end.
                if (0 == string.Compare(item.Key, "GetSQLInstance"))
                {
                    continue;
                }
                if (0 == string.Compare(item.Key, "RemoveSQLInstance"))
                {
                    continue;
                }
                if (0 == string.Compare(item.Key, "RunJob"))
                {
                    continue;
                }
                if (0 == string.Compare(item.Key, "UnregisterSQLInstance"))
                {
                    continue;
                }

                WriteGetBySQLInstanceIDTestCase(path, prop, item.Value, item.Key);
            }
        }

        /// <summary>
        /// Builds a case around one ID-based call. It starts with the GetSQLInstance setup steps.
        /// When database_id is needed it adds a GetDatabasesByInstance call, a data source reading
        /// database names and a step setting the database ID. Then comes the target call, its
        /// validation, any method-specific checks and a data source loop. A positive database case
        /// numbers its steps 1 to 4 for setup, 5 to 8 for the database steps, 9 for the call, 10
        /// for validation and 11 for the loop.
        /// </summary>
        private void WriteGetBySQLInstanceIDTestCase(string path, string prop, MethodInfo m, string methodName)
        {
            WebInvokeAttribute wia = m.GetCustomAttribute<WebInvokeAttribute>();
            // Templates without a query string carry no ID parameters, so no case is written.
            if (!wia.UriTemplate.Contains('?'))
            {
                return;
            }
            // These are exact substring matches, so the placeholder must be written exactly this
            // way in the template.
            bool requiresInstanceID = wia.UriTemplate.Contains("instance_id={instance_id}");
            bool requiresDatabaseID = wia.UriTemplate.Contains("database_id={database_id}");
            if ((!requiresInstanceID) && (!requiresDatabaseID))
            {
                return;
            }

            // Exclude GetDatabasesByInstance test cases that are negative.
            if (requiresDatabaseID && IsNegativeTestCase(prop))
            {
                return;
            }

            // For example, methodName "GetDatabaseFiles" with prop "elements.prod.instance" gives
            // "GetDatabaseFiles_prod".
            SoapUITestCase tc = new SoapUITestCase()
            {
                Name = GetTestCaseName(methodName, prop)
            };
            int step = 0;
            // Setup always uses the GetSQLInstance method, whatever m is; for a negative prop this
            // adds only the step that sets the instance ID.
            step = WriteGetSQLInstanceTestSteps(tc, step, path, prop, _methodMap["GetSQLInstance"]);

            SoapUITestStepDataSource dataSourceRequest = null;
            SoapUITestStep groovySetDatabaseRequest = null;
            if (requiresDatabaseID)
            {
                // Throws KeyNotFoundException if GetDatabasesByInstance isn't mapped.
                MethodInfo gdbi = _methodMap["GetDatabasesByInstance"];

                // Inside this branch prop is never negative, because of the early return above, so
                // this call and its validation are always positive.
                SoapUITestStepRest gdbiRest = new SoapUITestStepRest()
                {
                    Order = ++step,
                    TestCase = tc,
                    Negative = IsNegativeTestCase(prop),
                    MethodInfo = gdbi
                };
                tc.AddStep(gdbiRest);

                if (!IsNegativeTestCase(prop))
                {
                    tc.AddStep(new SoapUITestStepGroovyValidateJson()
                    {
                        Order = ++step,
                        TestCase = tc,
                        MethodInfo = gdbi,
                        ValidateRequestName = gdbiRest.StepName
                    });
                }

                // The instance name property is the instance key plus "name":
                // "elements.prod.instance" gives "elements.prod.instancename".
                dataSourceRequest = new SoapUITestStepDataSource()
                {
                    Order = ++step,
                    TestCase = tc,
                    MethodInfo = gdbi,
                    InstanceNameProp = prop + "name",
                    Script = "select name from sys.databases"
                };
                tc.AddStep(dataSourceRequest);

                // Reads its database IDs from the GetDatabasesByInstance step and the data source,
                // and is later handed to the loop as its target.
                groovySetDatabaseRequest = new SoapUITestStepGroovySetDatabaseID()
                {
                    Order = ++step,
                    TestCase = tc,
                    RequestName = gdbiRest.StepName,
                    DataSourceRequest = dataSourceRequest,
                    MethodInfo = gdbi
                };
                tc.AddStep(groovySetDatabaseRequest);
            }

            // The call under test comes after any database setup so that IDs set by earlier steps
            // are in place.
            SoapUITestStepRest test1 = new SoapUITestStepRest()
            {
                Order = ++step,
                TestCase = tc,
                Negative = IsNegativeTestCase(prop),
                MethodInfo = m
            };
            tc.AddStep(test1);

            if (!IsNegativeTestCase(prop))
            {
                tc.AddStep(new SoapUITestStepGroovyValidateJson()
                {
                    Order = ++step,
                    TestCase = tc,
                    MethodInfo = m,
                    ValidateRequestName = test1.StepName
                });

                // Method-specific checks are added only in positive cases, after the generic JSON
                // validation.
                switch (m.Name)
                {
                    case "GetDatabaseFiles":
                        {
                            tc.AddStep(new SoapUITestStepGroovyValidateDatabaseFiles()
                            {
                                Order = ++step,
                                TestCase = tc,
                                MethodInfo = m,
                                ValidateRequestName = test1.StepName,
                                InstanceNameProp = prop + "name"
                            });
                        }
                        break;

                    // Volumes need the host server, so this case calls
                    // GetActiveInstanceHostServer, sets the server domain from that response, then
                    // validates the volumes response.
                    case "GetInstanceVolumes":
                        {
                            var getactiveinstancesHostServer = new SoapUITestStepRest()
                            {
                                Order = ++step,
                                TestCase = tc,
                                Negative = IsNegativeTestCase(prop),
                                MethodInfo = _methodMap["GetActiveInstanceHostServer"]
                            };
                            tc.AddStep(getactiveinstancesHostServer);

                            tc.AddStep(new SoapUITestStepGroovySetServerDomain()
                            {
                                Order = ++step,
                                TestCase = tc,
                                MethodInfo = m,
                                PropertyName = prop,
                                RequestName = getactiveinstancesHostServer.StepName
                            });

                            // Validates the response of the original call (test1), not the host
                            // server call.
                            tc.AddStep(new SoapUITestStepGroovyValidateVolumes()
                            {
                                Order = ++step,
                                TestCase = tc,
                                MethodInfo = m,
                                ValidateRequestName = test1.StepName
                            });
                        }
                        break;
                    default:
                        break;
                }

                // Added after every check, and only in positive database cases; it is given the
                // data source and the database-ID step as its target.
                if (requiresDatabaseID)
                {
                    tc.AddStep(new SoapUITestStepDataSourceLoop()
                    {
                        Order = ++step,
                        TestCase = tc,
                        DataSourceRequest = dataSourceRequest,
                        TargetStep = groovySetDatabaseRequest
                    });
                }
            }

            // Negative cases end after the call itself, with no validation steps.
            WriteTestCase(path, tc, m, prop);
        }

        /// <summary>
        /// A property is negative when it contains ".-.". For example, "elements.-.instance" is
        /// negative and "elements.prod.instance" is not; null and empty are never negative.
        /// </summary>
        private bool IsNegativeTestCase(string prop)
        {
            return (!String.IsNullOrEmpty(prop) && prop.Contains(".-."));
        }

        /// <summary>
        /// A GetSQLInstance case for one instance: the setup steps (ending with the instance ID
        /// taken from a response), then another GetSQLInstance call whose result is compared to the
        /// property. For a negative prop this is just steps 1 (set ID) and 2 (negative call).
        /// </summary>
        private void WriteGetSQLInstanceTestCase(string path, string prop)
        {
            string methodName = "GetSQLInstance";
            SoapUITestCase tc = new SoapUITestCase()
            {
                Name = GetTestCaseName(methodName, prop)
            };
            int step = 0;
            
            MethodInfo m = _methodMap[methodName];

            // The returned step count continues numbering, so the following steps come after the
            // setup steps.
            step = WriteGetSQLInstanceTestSteps(tc, step, path, prop, m);
            
            // The orders continue from the value returned by the setup steps: 5 in a positive
            // case, 2 in a negative one.
            SoapUITestStepRest test1 = new SoapUITestStepRest()
            {
                Order = ++step,
                TestCase = tc,
                Negative = IsNegativeTestCase(prop),
                MethodInfo = m
            };
            tc.AddStep(test1);

            if (!IsNegativeTestCase(prop))
            {
                tc.AddStep(new SoapUITestStepGroovyValidateJson()
                {
                    Order = ++step,
                    TestCase = tc,
                    MethodInfo = m,
                    ValidateRequestName = test1.StepName,
                    CompareResultToProperty = prop
                });
            }

            WriteTestCase(path, tc, m, prop);
        }

        /// <summary>
        /// Adds the instance setup steps and returns the last order used. The first step sets the
        /// instance ID from the property. A positive case then adds the GetSQLInstance call, a JSON
        /// check against the property and a second step that sets the ID from that call's response.
        /// Starting from 0, a positive prop returns 4 and a negative one returns 1.
        /// </summary>
        private int WriteGetSQLInstanceTestSteps(SoapUITestCase testCase, int step, string path, string prop, MethodInfo m)
        {
            // Set the instance ID in a rest call (2.)
            testCase.AddStep(new SoapUITestStepGroovySetInstanceID()
            {
                Order = ++step,
                TestCase = testCase,
                MethodInfo = m,
                PropertyName = prop
            });
            // Return here if this is a negative test case.
            if (IsNegativeTestCase(prop))
            {
                // A negative case keeps only the ID step, so callers continue numbering from 1.
                return step;
            }

            // Get the SQL instance (3.)
            SoapUITestStepRest test2 = new SoapUITestStepRest()
            {
                Order = ++step,
                TestCase = testCase,
                Negative = IsNegativeTestCase(prop),
                MethodInfo = m
            };
            testCase.AddStep(test2);

            testCase.AddStep(new SoapUITestStepGroovyValidateJson()
            {
                Order = ++step,
                TestCase = testCase,
                MethodInfo = m,
                ValidateRequestName = test2.StepName,
                CompareResultToProperty = prop
            });

            // Hold/set the reference to the instances (4.)
            testCase.AddStep(new SoapUITestStepGroovySetInstanceID()
            {
                Order = ++step,
                TestCase = testCase,
                MethodInfo = m,
                RequestName = test2.StepName
            });

            // Callers assign this back to their step counter so that their own steps follow the
            // setup.
            return step;
        }

        /// <summary>
        /// Appends the second dot-separated segment of the property and "_Negative" for negative
        /// properties. "elements.prod.instance" gives "GetSQLInstance_prod", and
        /// "elements.-.instance" gives "GetSQLInstance_-_Negative". A prop without dots leaves the
        /// name unchanged.
        /// </summary>
        private string GetTestCaseName(string testCaseName, string prop)
        {
            if (string.IsNullOrEmpty(prop))
            {
                return testCaseName;
            }

            // RemoveEmptyEntries drops empty segments, so "elements..prod" also yields "prod" as
            // the second segment.
            string[] splits = prop.Split(new char[]{'.'}, StringSplitOptions.RemoveEmptyEntries);
            string newtestcasename = testCaseName;
            if (splits != null && splits.Count() > 1)
            {
                newtestcasename = newtestcasename + "_" + splits[1];
            }
            if (prop.Contains(".-."))
            {
                newtestcasename += "_Negative";
            }
            return newtestcasename;
        }

        /// <summary>
        /// These overloads take the test case name first, unlike the path-first overload taking a
        /// SoapUITestCase. With a null prop the case is positive, unsuffixed and has no request
        /// body.
        /// </summary>
        private void WriteTestCase(string testCaseName, string path)
        {
            WriteTestCase(testCaseName, path, null, null);
        }

        private void WriteTestCase(string testCaseName, string path, string prop)
        {
            WriteTestCase(testCaseName, path, prop, null);
        }

        /// <summary>
        /// A generic single-call case: one REST call with an optional body, plus a JSON check
        /// against the property when positive.
        /// </summary>
        private void WriteTestCase(string testCaseName, string path, string prop, string requestBody)
        {
            SoapUITestCase tc = new SoapUITestCase()
            {
                Name = GetTestCaseName(testCaseName, prop)
            };
            int step = 0;

            // The test case name doubles as the method key, so only names of mapped methods work
            // here.
            MethodInfo m = _methodMap[testCaseName];

            SoapUITestStepRest test1 = new SoapUITestStepRest()
            {
                Order = ++step,
                TestCase = tc,
                Negative = IsNegativeTestCase(prop),
                MethodInfo = m,
                RequestBody = requestBody
            };
            tc.AddStep(test1);

            // Negative cases expect the call to fail, so there is no response to validate.
            if (!IsNegativeTestCase(prop))
            {
                tc.AddStep(new SoapUITestStepGroovyValidateJson()
                {
                    Order = ++step,
                    TestCase = tc,
                    MethodInfo = m,
                    ValidateRequestName = test1.StepName,
                    CompareResultToProperty = prop
                });
            }

            WriteTestCase(path, tc, m, prop);
        }

        /// <summary>
        /// Writes the root project file. Every properties-file line with a non-empty key and value
        /// becomes a project property, which is what the ${#Project#...} expansions in the
        /// resources and test cases resolve against.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2202:DoNotDisposeObjectsMultipleTimes")]
        private void WriteProjectSettingsFile(string fileSettings, string propertiesFilename)
        {
            // Create the settings.xml (SoapUI project) file for the resources
            using (StreamWriter sw = File.CreateText(fileSettings))
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                using (XmlWriter writer = XmlWriter.Create(sw, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement(NS_PREFIX, "soapui-project", NS);
                    writer.WriteAttributeString("resourceRoot", "");
                    writer.WriteAttributeString("name", "SQLelements_v1");
                    writer.WriteAttributeString("activeEnvironment", "Default");
                    writer.WriteStartElement(NS_PREFIX, "settings", NS);
                    writer.WriteEndElement();
                    writer.WriteStartElement(NS_PREFIX, "requirements", NS);
                    writer.WriteEndElement();
                    writer.WriteStartElement(NS_PREFIX, "properties", NS);

                    bool writeDefaultServer = true;
                    // Reads every line with '=', not only the instance keys picked up by
                    // WriteTestCasesFromProps.
                    if (!string.IsNullOrEmpty(propertiesFilename))
                    {
                        foreach(var line in File.ReadAllLines(propertiesFilename))
                        {
                            if (line.Contains("="))
                            {
                                string key = line.Substring(0, line.IndexOf("="));
                                if (!string.IsNullOrEmpty(key))
                                {
                                    // The value is everything after the first '=': "a=b=c" gives
                                    // key "a" and value "b=c". Lines with an empty value are
                                    // skipped entirely.
                                    string value = line.Substring(line.IndexOf("=") + 1);
                                    if (!String.IsNullOrEmpty(value))
                                    {
                                        // Duplicate keys are all written to the XML, but only the
                                        // first value is cached for the CSV descriptions.
                                        if (!_mapProperties.ContainsKey(key))
                                        {
                                            _mapProperties.Add(key, value);
                                        }
                                        writer.WriteStartElement(NS_PREFIX, "property", NS);
                                        writer.WriteStartElement(NS_PREFIX, "name", NS);
                                        writer.WriteValue(key);
                                        writer.WriteEndElement();
                                        writer.WriteStartElement(NS_PREFIX, "value", NS);
                                        writer.WriteValue(value);
                                        writer.WriteEndElement();
                                        writer.WriteEndElement();
                                        // The key comparison ignores case, so
                                        // "sqlelementsserviceendpoint=..." also suppresses the
                                        // default below.
                                        if (0 == string.Compare(key, "SQLelementsServiceEndpoint", true))
                                        {
                                            writeDefaultServer = false;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Guarantees the endpoint property exists, because every resource and request
                    // refers to ${#Project#SQLelementsServiceEndpoint}.
                    if (writeDefaultServer)
                    {
                        writer.WriteStartElement(NS_PREFIX, "property", NS);
                        writer.WriteStartElement(NS_PREFIX, "name", NS);
                        writer.WriteValue("SQLelementsServiceEndpoint");
                        writer.WriteEndElement();
                        writer.WriteStartElement(NS_PREFIX, "value", NS);
                        writer.WriteValue("http://localhost:9275/SQLelements/v1");
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();

                    writer.WriteStartElement(NS_PREFIX, "wssContainer", NS);
                    writer.WriteEndElement();
                    writer.WriteStartElement(NS_PREFIX, "databaseConnectionContainer", NS);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }
        }

        /// <summary>
        /// Writes the interface settings.xml, then one resource file per public method that has
        /// both WebInvoke and Description attributes, and records each such method in _methodMap.
        /// CA2202 is suppressed for the nested using blocks.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2202:DoNotDisposeObjectsMultipleTimes")]
        private void WriteResourceFiles(string path, Type[] types)
        {
            string filename = Path.Combine(path, "settings.xml");
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }
            using (StreamWriter sw = File.CreateText(filename))
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                using (XmlWriter writer = XmlWriter.Create(sw, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement(NS_PREFIX, "interface", NS);
                    // Declares the xsi prefix on the root so the xsi:type attribute below can use
                    // it.
                    writer.WriteAttributeString("xmlns", "xsi", "", XSINS);
                    writer.WriteAttributeString("type", "rest");
                    writer.WriteAttributeString("xsi", "type", XSINS, "con:RestService");
                    writer.WriteAttributeString("name", "SQLelements");
                    writer.WriteAttributeString("wadlVersion", "http://wadl.dev.java.net/2009/02");
                    writer.WriteStartElement(NS_PREFIX, "settings", NS);
                    writer.WriteEndElement();
                    writer.WriteStartElement(NS_PREFIX, "definitionCache", NS);
                    writer.WriteEndElement();
                    writer.WriteStartElement(NS_PREFIX, "endpoints", NS);
                    writer.WriteStartElement(NS_PREFIX, "endpoint", NS);
                    // Resolved from the project property written by WriteProjectSettingsFile,
                    // either from the file or the localhost default.
                    writer.WriteValue("${#Project#SQLelementsServiceEndpoint}");
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }

            // With no types, _methodMap stays empty, and any later lookup of a fixed method name
            // throws KeyNotFoundException.
            if (types.IsNullOrEmpty())
            {
                return;
            }

            foreach (Type t in types)
            {
                // SQL service web service implementation interface
                MethodInfo[] methods = t.GetMethods();
                if (methods.IsNullOrEmpty())
                {
                    continue;
                }
                foreach (MethodInfo item in methods)
                {
                    DescriptionAttribute desc = item.GetCustomAttribute<DescriptionAttribute>();
                    WebInvokeAttribute wia = item.GetCustomAttribute<WebInvokeAttribute>();

                    // Only methods with both attributes become resources and can get test cases;
                    // all other methods are ignored.
                    if (null != wia && null!= desc)
                    {
                        // Save off the method we know is a resource.
                        _methodMap.Add(item.Name, item);
                        // The file name is the template without its query and with slashes
                        // escaped, so "databases/files?instance_id={instance_id}" becomes
                        // "databases%2Ffiles.xml".
                        using (StreamWriter sw = File.CreateText(Path.Combine(path, String.Format("{0}.xml", ConvertUriTimplateToFilename(wia.UriTemplate)))))
                        {
                            WriteResourceFile(sw, item, desc, wia);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns a URI template into a single file name by dropping the query and replacing each
        /// "/" with "%2F".
        /// </summary>
        private string ConvertUriTimplateToFilename(string p)
        {
            return RemoveUriTemplateParms(p).Replace("/", "%2F");
        }

        /// <summary>
        /// Writes one resource with a single method, JSON request and response representations, and
        /// one request. Query templates get every method parameter as a QUERY string parameter;
        /// other templates get a sample JSON body built from the first parameter's type.
        /// </summary>
        private void WriteResourceFile(StreamWriter sw, MethodInfo m, DescriptionAttribute desc, WebInvokeAttribute wia)
        {
            ArgumentHelper.AssertNotNull(sw, "stream");
            ArgumentHelper.AssertNotNull(m, "methodinfo");
            ArgumentHelper.AssertNotNull(desc, "description");
            ArgumentHelper.AssertNotNull(wia, "webinvoke");

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            // The XmlWriter wraps the caller's StreamWriter; the caller's using block disposes
            // that stream.
            using (XmlWriter writer = XmlWriter.Create(sw, settings))
            {
                string uri = RemoveUriTemplateParms(wia.UriTemplate);

                writer.WriteStartDocument();
                writer.WriteStartElement(NS_PREFIX, "resource", NS);
                writer.WriteAttributeString("xmlns", "xsi", "", XSINS);
                writer.WriteAttributeString("name", uri);
                writer.WriteAttributeString("path", uri);
                writer.WriteStartElement(NS_PREFIX, "settings", NS);
                writer.WriteEndElement();
                writer.WriteStartElement(NS_PREFIX, "parameters", NS);
                writer.WriteEndElement();
                writer.WriteStartElement(NS_PREFIX, "method", NS);
                // For example, a GET method named GetSQLInstance gets the name "GET -
                // GetSQLInstance".
                writer.WriteAttributeString("name", String.Format("{0} - {1}", wia.Method, m.Name));
                writer.WriteAttributeString("method", wia.Method);
                writer.WriteStartElement(NS_PREFIX, "settings", NS);
                writer.WriteEndElement();
                writer.WriteStartElement(NS_PREFIX, "parameters", NS);

                ParameterInfo[] parms = m.GetParameters();
                // Parameters are listed by their CLR names, in declaration order, and only when
                // the template has a query string.
                if (!parms.IsNullOrEmpty() && wia.UriTemplate.Contains('?'))
                {
                    foreach (ParameterInfo item in parms)
                    {
                        writer.WriteStartElement(NS_PREFIX, "parameter", NS);
                        writer.WriteStartElement(NS_PREFIX, "name", NS);
                        writer.WriteValue(item.Name);
                        writer.WriteEndElement();
                        writer.WriteStartElement(NS_PREFIX, "value", NS);
                        writer.WriteEndElement();
                        writer.WriteStartElement(NS_PREFIX, "style", NS);
                        writer.WriteValue("QUERY");
                        writer.WriteEndElement();
                        writer.WriteStartElement(NS_PREFIX, "type", NS);
                        writer.WriteAttributeString("xmlns", "xs", "", "http://www.w3.org/2001/XMLSchema");
                        writer.WriteValue("xs:string");
                        writer.WriteEndElement();
                        writer.WriteStartElement(NS_PREFIX, "default", NS);
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement();

                WriteRepresentation(writer, "REQUEST");
                WriteRepresentation(writer, "RESPONSE");
                writer.WriteStartElement(NS_PREFIX, "request", NS);
                writer.WriteAttributeString("name", "Request 1");
                writer.WriteStartElement(NS_PREFIX, "settings", NS);
                writer.WriteEndElement();
                writer.WriteStartElement(NS_PREFIX, "endpoint", NS);
                writer.WriteValue("${#Project#SQLelementsServiceEndpoint}");
                writer.WriteEndElement();
                writer.WriteStartElement(NS_PREFIX, "parameters", NS);
                writer.WriteEndElement();
                if (!parms.IsNullOrEmpty() && !(wia.UriTemplate.Contains('?')))
                {
                    // CreateInstance needs a public parameterless constructor. Types without one,
                    // such as string, throw, and the catch leaves the request with no body.
                    try
                    {
                        // Assume the only parameter for POST requests is an input object.
                        object instance = System.Activator.CreateInstance(parms[0].ParameterType);
                        writer.WriteStartElement(NS_PREFIX, "request", NS);
                        writer.WriteValue(instance.ToJSON());
                        writer.WriteEndElement();
                    }
                    catch
                    {
                        // Something bad happened generating the sample JSON for this request so leave it empty
                    }
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        /// <summary>
        /// Writes one representation of the given type ("REQUEST" or "RESPONSE") with a JSON media
        /// type and nil element and description.
        /// </summary>
        private void WriteRepresentation(XmlWriter writer, string type)
        {
            writer.WriteStartElement(NS_PREFIX, "representation", NS);
            writer.WriteAttributeString("id", "");
            writer.WriteAttributeString("type", type);
            writer.WriteStartElement(NS_PREFIX, "mediaType", NS);
            writer.WriteValue("application/json");
            writer.WriteEndElement();
            writer.WriteStartElement(NS_PREFIX, "params", NS);
            writer.WriteEndElement();
            writer.WriteStartElement(NS_PREFIX, "element", NS);
            // xsi:nil marks the element as explicitly empty rather than missing.
            writer.WriteAttributeString("xsi", "nil", XSINS, "true");
            writer.WriteEndElement();
            writer.WriteStartElement(NS_PREFIX, "description", NS);
            writer.WriteAttributeString("xsi", "nil", XSINS, "true");
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Returns the template up to the first '?', or unchanged if there is none:
        /// "instances?instance_id={instance_id}" gives "instances".
        /// </summary>
        public static string RemoveUriTemplateParms(string uriTemplate)
        {
            if (uriTemplate.Contains('?'))
            {
                uriTemplate = uriTemplate.Substring(0, uriTemplate.IndexOf('?'));
            }
            return uriTemplate;
        }

        /// <summary>
        /// Prepares an output folder: creates it if needed, then deletes its element.order and
        /// every top-level .xml file. Subfolders and other file types are left alone. Failures are
        /// logged rather than thrown, so the caller continues even if old files remain.
        /// </summary>
        private void InitFolder(string path)
        {
            try
            {
                // Create folder if it doesn't exist
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                // Delete the element order file
                string fileElementOrder = Path.Combine(path, "element.order");
                // Each writer recreates element.order, so an old copy must not be left behind.
                if (File.Exists(fileElementOrder))
                {
                    File.Delete(fileElementOrder);
                }
                // Delete each xml file otherwise
                string[] files = Directory.GetFiles(path, "*.xml");
                // Each delete is tried separately, so one locked file doesn't stop the rest from
                // being removed.
                foreach (string fi in files)
                {
                    try
                    {
                        File.Delete(fi);
                    }
                    catch (Exception ex)
                    {
                        ExceptionLogger.Log(String.Format("InitFolder.File.Delete({0})", fi), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures from creating the folder or listing its files; a folder that
                // couldn't be created makes the later file writes throw instead.
                ExceptionLogger.Log("InitFolder", ex);
            }
        }
    }
}
